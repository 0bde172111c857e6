/*
 * Turns clicked geometry, tree selections, jogs and playback time into what the 3D scene chart
 * shows and how the rig is posed. Step is the central tick. It recaptures tracks when they are
 * marked dirty, finds the model time from the cursor or the window's play clock, builds drive
 * values from track positions, live feeds and jogs, and re-poses only when those values change or
 * poseDirty is set. The single key jog and any number of axis jogs share one saved solver state.
 * That state is taken when the first jog starts and restored when the last one ends. Transport
 * changes (choosing a show, scrubbing, play, stop) end all jogs and pause before moving the time.
 */
namespace CyreNia.ViewModel {
    public partial class ModelViewModel : MyViewModelBase, IModelAiHost {
        /// <summary>
        /// Finds a slide direction for a joint from a clicked triangle on a part. On failure it
        /// returns false and sets problem to a message for the user. The checks run in order: a
        /// cylinder pick for ball-in-slot joints, then a flat face is required, then round surfaces
        /// are rejected. After that, ball-on-plane joints use the face normal, other non-pin-slot
        /// joints use the face's along vector, and pin slots use a direction across the pin.
        /// </summary>
        private bool SlideFrom(CyreNia.Model.RigJoint joint, ModelPartRow row, int triangle, out System.Windows.Media.Media3D.Vector3D direction, out string problem) {
            direction = default(System.Windows.Media.Media3D.Vector3D);
            problem = null;
            System.Windows.Media.Media3D.Point3D centre;
            // A cylinder pick wins for ball-in-slot joints, and only its direction is kept; the
            // centre is discarded. If the pick fails, the flat-face rules below still apply.
            if (joint.IsBallInSlot && PartAxis.TryPickCylinder(row.Part, triangle, Mm, out centre, out direction)) {
                return true;
            }
            System.Windows.Media.Media3D.Vector3D normal, along;
            if (!PartAxis.TryPickFlat(row.Part, triangle, out normal, out along)) {
                problem = joint.IsBallOnPlane ? "No flat face found on " + row.Name + "." : "No slot found on " + row.Name + ".";
                return false;
            }
            // A flat pick can still succeed on a round surface, so this second test rejects it
            // even though TryPickFlat returned true.
            if (PartAxis.IsRound(row.Part, triangle)) {
                problem = joint.IsBallOnPlane ? "That surface is round: click a flat face." : "That surface is round: click a flat side of the slot, or type the slot's direction if the model has none.";
                return false;
            }
            // A plane is identified by its normal, so the along vector is not used for
            // ball-on-plane joints.
            if (joint.IsBallOnPlane) {
                direction = PartAxis.Positive(normal);
                return true;
            }
            // This branch covers joints that are neither ball-on-plane nor pin-slot, such as a
            // ball-in-slot whose cylinder pick failed. They slide along the flat face.
            if (!joint.IsPinSlot) {
                direction = PartAxis.Positive(along);
                return true;
            }
            System.Windows.Media.Media3D.Vector3D pin = new System.Windows.Media.Media3D.Vector3D(joint.DirectionX, joint.DirectionY, joint.DirectionZ);
            // The pin direction is stored on the joint, and a near-zero length means no pin has
            // been picked yet. The check also keeps Normalize below from running on a zero vector.
            if (pin.Length < 1e-12) {
                problem = "Pick the pin first.";
                return false;
            }
            pin.Normalize();
            // When normal is unit length, dot is the cosine of the angle between the pin and the
            // face normal. A side of the slot has its normal at right angles to the pin, so its
            // dot is near 0. A face passes only when dot is at most the sine of the tolerance
            // angle. A dot near 1 (above the cosine of that angle) means the face is end-on to the
            // pin. Any dot in between means the face is simply the wrong one.
            double dot = System.Math.Abs(System.Windows.Media.Media3D.Vector3D.DotProduct(normal, pin));
            if (dot > System.Math.Sin(0.08726646259971647)) {
                problem = dot > System.Math.Cos(0.08726646259971647) ? "That face is square to the pin: click a side of the slot." : "That face isn't a side of the slot: a side runs along the pin.";
                return false;
            }
            // The cross product of pin and normal is perpendicular to both, so it lies in the face
            // and runs across the pin. Because the normal already passed the near-perpendicular
            // test, the product is not close to zero and is safe to normalize.
            System.Windows.Media.Media3D.Vector3D slide = System.Windows.Media.Media3D.Vector3D.CrossProduct(pin, normal);
            slide.Normalize();
            direction = PartAxis.Positive(slide);
            return true;
        }
        /// <summary>
        /// Maps a drive to a tree row key. Mate drives map to "drive:" plus the drive key. A joint
        /// drive maps to "joint:" plus the joint id, or to "body:" plus the child body id when this
        /// joint is the one that moves its child body. Returns null when there is no rig or no
        /// joint with the mate's joint id.
        /// </summary>
        private string RowOf(MateDriveInfo drive) {
            if (!drive.IsJoint) {
                return "drive:" + drive.Key;
            }
            CyreNia.Model.RigJoint joint = rig != null ? System.Linq.Enumerable.FirstOrDefault<CyreNia.Model.RigJoint>((System.Collections.Generic.IEnumerable<CyreNia.Model.RigJoint>)rig.Joints, new System.Func<CyreNia.Model.RigJoint, bool>((CyreNia.Model.RigJoint j) => {
                return j.Id == drive.Mate.JointId;
            } )) : null;
            if (joint == null) {
                return null;
            }
            // The comparison is by reference. If rig.JointMoving returns a different joint for the
            // child body, this joint gets its own row. Otherwise it is shown on its body's row.
            if ((object)rig.JointMoving(joint.ChildBody) != (object)joint) {
                return "joint:" + joint.Id.ToString();
            }
            return "body:" + joint.ChildBody.ToString();
        }
        /// <summary>
        /// Pushes the highlight, fade and target sets to the chart. Part rows selected in the
        /// window take priority. Only when none are selected does the selected tree node decide the
        /// highlight. Outside the window the key set starts empty, so highlights are cleared and
        /// both the faded and targeted sets are null.
        /// </summary>
        private void Highlight() {
            if (chart == null) {
                return;
            }
            System.Collections.Generic.HashSet<string> keys = new System.Collections.Generic.HashSet<string>(InWindow ? System.Linq.Enumerable.Select<ModelPartRow, string>(System.Linq.Enumerable.Where<ModelPartRow>((System.Collections.Generic.IEnumerable<ModelPartRow>)Parts, new System.Func<ModelPartRow, bool>((ModelPartRow p) => {
                return p.IsSelected;
            } )), new System.Func<ModelPartRow, string>((ModelPartRow p) => {
                return p.Key;
            } )) : System.Linq.Enumerable.Empty<string>());
            System.Collections.Generic.HashSet<string> faded = null;
            // Fading happens only on this path, and only when HighlightKeys asks for it (body and
            // joint nodes).
            if (keys.Count == 0 && InWindow && selectedNode != null) {
                bool fadeRest;
                keys = HighlightKeys(selectedNode, out fadeRest);
                if (fadeRest) {
                    // Faded holds every part key that is not highlighted. With parts A, B and C
                    // and a body holding A, B and C are faded.
                    faded = new System.Collections.Generic.HashSet<string>(System.Linq.Enumerable.Where<string>(System.Linq.Enumerable.Select<ModelPartRow, string>((System.Collections.Generic.IEnumerable<ModelPartRow>)Parts, new System.Func<ModelPartRow, string>((ModelPartRow p) => {
                        return p.Key;
                    } )), new System.Func<string, bool>((string k) => {
                        return !keys.Contains(k);
                    } )));
                }
            }
            chart.SetHighlighted(keys);
            chart.SetFaded(faded);
            bool anySelected = InWindow && System.Linq.Enumerable.Any<ModelPartRow>((System.Collections.Generic.IEnumerable<ModelPartRow>)Parts, new System.Func<ModelPartRow, bool>((ModelPartRow p) => {
                return p.IsSelected;
            } ));
            // Targeting shows the HangFrom body while parts are selected. It skips keys that are
            // already highlighted so one part is never both highlighted and targeted. When
            // HangFrom is null, nothing is targeted.
            CyreNia.Model.RigBody target = anySelected ? HangFrom : null;
            chart.SetTargeted(target != null ? System.Linq.Enumerable.Where<string>((System.Collections.Generic.IEnumerable<string>)target.Parts, new System.Func<string, bool>((string k) => {
                return !keys.Contains(k);
            } )) : null);
        }
        /// <summary>
        /// Collects the part keys to emphasise for one tree node, by node type. Body nodes give the
        /// body's parts plus the parts moved by the drive on the body's own joint. Joint nodes give
        /// their body's parts plus the parent body's parts. Both of those set fadeRest. Part,
        /// group, model row, mate and drive nodes give only their keys. Any other node yields an
        /// empty set.
        /// </summary>
        private System.Collections.Generic.HashSet<string> HighlightKeys(RigTreeNode node, out bool fadeRest) {
            System.Collections.Generic.HashSet<string> keys = new System.Collections.Generic.HashSet<string>();
            fadeRest = false;
            BodyNode bodyNode = node as BodyNode;
            PartNode partNode = node as PartNode;
            DriveNode drive = node as DriveNode;
            JointNode jointNode = node as JointNode;
            if (bodyNode != null) {
                keys.UnionWith((System.Collections.Generic.IEnumerable<string>)bodyNode.Body.Parts);
                DriveSetupViewModel own = bodyNode.OwnJoint != null ? bodyNode.OwnJoint.Drive : null;
                if (own != null) {
                    // movedBy maps a part key to the drive that moves it. Here parts are matched
                    // by drive key, while the drive-node branch below matches by instance.
                    keys.UnionWith(System.Linq.Enumerable.Select<System.Collections.Generic.KeyValuePair<string, MateDriveInfo>, string>(System.Linq.Enumerable.Where<System.Collections.Generic.KeyValuePair<string, MateDriveInfo>>((System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, MateDriveInfo>>)movedBy, new System.Func<System.Collections.Generic.KeyValuePair<string, MateDriveInfo>, bool>((System.Collections.Generic.KeyValuePair<string, MateDriveInfo> kv) => {
                        return kv.Value.Key == own.Key;
                    } )), new System.Func<System.Collections.Generic.KeyValuePair<string, MateDriveInfo>, string>((System.Collections.Generic.KeyValuePair<string, MateDriveInfo> kv) => {
                        return kv.Key;
                    } )));
                }
                fadeRest = true;
            } else if (jointNode != null) {
                keys.UnionWith((System.Collections.Generic.IEnumerable<string>)jointNode.Body.Parts);
                // When the parent body is not found, only the joint's own body is highlighted.
                CyreNia.Model.RigBody parent = rig.Body(jointNode.Joint.Joint.ParentBody);
                if (parent != null) {
                    keys.UnionWith((System.Collections.Generic.IEnumerable<string>)parent.Parts);
                }
                fadeRest = true;
            } else if (partNode != null) {
                keys.Add(partNode.Row.Key);
            } else if (node is PartGroupNode) {
                keys.UnionWith((System.Collections.Generic.IEnumerable<string>)((PartGroupNode)node).Entry.Keys);
            } else if (node is ModelRowNode) {
                keys.UnionWith(PartKeysOfModel(((ModelRowNode)node).Number));
            } else if (node is MateNode) {
                keys.UnionWith(MeshesOf((MateNode)node));
            } else if (drive != null) {
                keys.UnionWith(System.Linq.Enumerable.Select<System.Collections.Generic.KeyValuePair<string, MateDriveInfo>, string>(System.Linq.Enumerable.Where<System.Collections.Generic.KeyValuePair<string, MateDriveInfo>>((System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, MateDriveInfo>>)movedBy, new System.Func<System.Collections.Generic.KeyValuePair<string, MateDriveInfo>, bool>((System.Collections.Generic.KeyValuePair<string, MateDriveInfo> kv) => {
                    // This comparison is by reference, so only parts mapped to this exact
                    // MateDriveInfo instance count.
                    return (object)kv.Value == (object)drive.Info;
                } )), new System.Func<System.Collections.Generic.KeyValuePair<string, MateDriveInfo>, string>((System.Collections.Generic.KeyValuePair<string, MateDriveInfo> kv) => {
                    return kv.Key;
                } )));
            }
            return keys;
        }
        internal ModelSceneChart SceneChart {
            get {
                return chart;
            }
        }
        /// <summary>
        /// Gives every part a colour from the body or drive that owns or moves it. Outside the
        /// window, or when ownColours is set, tints are cleared and the ground is not greyed.
        /// </summary>
        private void ApplyTints() {
            if (chart == null) {
                return;
            }
            if (!InWindow || ownColours) {
                chart.SetTints(null);
                chart.SetGroundGrey(false);
                return;
            }
            chart.SetGroundGrey(true);
            // The dictionary indexer overwrites earlier entries, so the last colour written for a
            // part is the one used.
            System.Collections.Generic.Dictionary<string, System.Windows.Media.Color> tints = new System.Collections.Generic.Dictionary<string, System.Windows.Media.Color>();
            foreach (BodyNode bodyNode in System.Linq.Enumerable.OfType<BodyNode>((System.Collections.IEnumerable)nodes.Values)) {
                foreach (string part in bodyNode.Body.Parts) {
                    tints[part] = bodyNode.Colour;
                }
                DriveSetupViewModel own = bodyNode.OwnJoint != null ? bodyNode.OwnJoint.Drive : null;
                if (own != null) {
                    foreach (System.Collections.Generic.KeyValuePair<string, MateDriveInfo> moved in System.Linq.Enumerable.Where<System.Collections.Generic.KeyValuePair<string, MateDriveInfo>>((System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, MateDriveInfo>>)movedBy, new System.Func<System.Collections.Generic.KeyValuePair<string, MateDriveInfo>, bool>((System.Collections.Generic.KeyValuePair<string, MateDriveInfo> kv) => {
                        return kv.Value.Key == own.Key;
                    } ))) {
                        tints[moved.Key] = bodyNode.Colour;
                    }
                }
            }
            // Drive colours are written after all body colours. A part moved by a drive node
            // therefore shows the drive's colour even if a body also lists it.
            foreach (DriveNode driveNode in System.Linq.Enumerable.OfType<DriveNode>((System.Collections.IEnumerable)nodes.Values)) {
                foreach (System.Collections.Generic.KeyValuePair<string, MateDriveInfo> moved in System.Linq.Enumerable.Where<System.Collections.Generic.KeyValuePair<string, MateDriveInfo>>((System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, MateDriveInfo>>)movedBy, new System.Func<System.Collections.Generic.KeyValuePair<string, MateDriveInfo>, bool>((System.Collections.Generic.KeyValuePair<string, MateDriveInfo> kv) => {
                    return (object)kv.Value == (object)driveNode.Info;
                } ))) {
                    tints[moved.Key] = driveNode.Colour;
                }
            }
            chart.SetTints(tints);
        }
        /// <summary>
        /// Starts or moves the single key jog. A null key is ignored.
        /// </summary>
        internal void Jog(string key, double value) {
            if (key == null) {
                return;
            }
            string previous = jogKey;
            // AnyJog is read before jogKey is set, so only the first jog of any kind takes the
            // solver snapshot. Later jogs share that snapshot.
            if (!AnyJog && solver != null) {
                jogStart = solver.Keep();
                jogSolver = solver;
            }
            jogKey = key;
            jogValue = value;
            poseDirty = true;
            RaiseJog(key);
            // When the jog switches from one key to another, the card for the old key is also told
            // so it stops showing a jog. For example, after jogging "a" and then "b", both cards
            // refresh.
            if (previous != null && previous != key) {
                RaiseJog(previous);
            }
        }
        internal bool IsJogging(string key) {
            return key != null && key == jogKey;
        }
        internal double JogAt {
            get {
                return jogValue;
            }
        }
        /// <summary>
        /// Clears the key jog. The solver is restored only if no axis jogs remain, because
        /// EndJogState returns early while any jog is active.
        /// </summary>
        internal void EndJog() {
            if (jogKey == null) {
                return;
            }
            string ended = jogKey;
            jogKey = null;
            EndJogState();
            poseDirty = true;
            RaiseJog(ended);
        }
        private bool AnyJog {
            get {
                return jogKey != null || axisJogs.Count > 0;
            }
        }
        /// <summary>
        /// Restores the snapshot only when the last jog has ended and the solver is still the same
        /// instance that was snapshotted. If the solver has been replaced, the old snapshot is
        /// dropped without being restored.
        /// </summary>
        private void EndJogState() {
            if (AnyJog) {
                return;
            }
            if (jogSolver != null && (object)jogSolver == (object)solver) {
                solver.Restore(jogStart);
            }
            jogStart = null;
            jogSolver = null;
        }
        public AxisJogViewModel AxisJog {
            get;
            private set;
        }
        /// <summary>
        /// Several axes can be jogged at once, and a repeated call for the same axis overwrites its
        /// value. Guid.Empty is ignored.
        /// </summary>
        internal void JogAxis(System.Guid axisId, double value) {
            if (axisId == System.Guid.Empty) {
                return;
            }
            if (!AnyJog && solver != null) {
                jogStart = solver.Keep();
                jogSolver = solver;
            }
            axisJogs[axisId] = value;
            poseDirty = true;
            AxisJog.RaiseJog();
        }
        internal bool IsAxisJogged(System.Guid axisId) {
            return axisJogs.ContainsKey(axisId);
        }
        internal int AxisJogCount {
            get {
                return axisJogs.Count;
            }
        }
        /// <summary>
        /// Returns the jogged value if the axis is jogged. Otherwise it returns the planned track
        /// value at the current model time, or 0 when there are no tracks or no plan.
        /// </summary>
        internal double AxisValue(System.Guid axisId) {
            double jogged;
            if (axisJogs.TryGetValue(axisId, out jogged)) {
                return jogged;
            }
            System.Nullable<double> planned = tracks != null ? tracks.PlannedAt(axisId, NowMs) : default(System.Nullable<double>);
            return planned.GetValueOrDefault();
        }
        internal void EndAxisJogs() {
            if (axisJogs.Count == 0) {
                return;
            }
            axisJogs.Clear();
            EndJogState();
            poseDirty = true;
            AxisJog.RaiseJog();
        }
        /// <summary>
        /// Rebuilds the axis jog rows. Each row is a project axis that drives a rig joint or a mate
        /// drive, with its lower and upper range. Jogs on axes that no longer have a row are then
        /// dropped.
        /// </summary>
        private void RefreshAxisJog() {
            if (AxisJog == null) {
                return;
            }
            System.Collections.Generic.List<System.Tuple<CyreNia.Model.Axis, double, double>> rows = new System.Collections.Generic.List<System.Tuple<CyreNia.Model.Axis, double, double>>();
            if (project != null && rig != null && scene != null) {
                System.Collections.Generic.List<CyreNia.Model.RigJoint> joints = System.Linq.Enumerable.ToList<CyreNia.Model.RigJoint>(System.Linq.Enumerable.Where<CyreNia.Model.RigJoint>((System.Collections.Generic.IEnumerable<CyreNia.Model.RigJoint>)rig.Joints, new System.Func<CyreNia.Model.RigJoint, bool>(RigAxisRange.IsAxisDriven)));
                System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<CyreNia.Model.IAxisDriven, Mate>> mateLimits = MateLimits();
                // The model size is clamped to at least 1 mm, so an empty or zero-size model still
                // gives a non-zero size to the range functions.
                double sizeMm = System.Math.Max(1d, ModelSizeMm);
                foreach (CyreNia.Model.Axis axis in project.Axes) {
                    if (System.Linq.Enumerable.Any<CyreNia.Model.RigJoint>((System.Collections.Generic.IEnumerable<CyreNia.Model.RigJoint>)joints, new System.Func<CyreNia.Model.RigJoint, bool>((CyreNia.Model.RigJoint j) => {
                        return System.Linq.Enumerable.Contains<System.Guid>(j.DriveAxes(), axis.Id);
                    } )) || System.Linq.Enumerable.Any<System.Collections.Generic.KeyValuePair<CyreNia.Model.IAxisDriven, Mate>>((System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<CyreNia.Model.IAxisDriven, Mate>>)mateLimits, new System.Func<System.Collections.Generic.KeyValuePair<CyreNia.Model.IAxisDriven, Mate>, bool>((System.Collections.Generic.KeyValuePair<CyreNia.Model.IAxisDriven, Mate> m) => {
                        return System.Linq.Enumerable.Contains<System.Guid>(m.Key.DriveAxes(), axis.Id);
                    } ))) {
                        bool bounded;
                        // If RigAxisRange.Of has no range, Widest is tried. Axes with neither are
                        // left out of the rows. The bounded flag is not used.
                        System.Tuple<double, double> range = RigAxisRange.Of(axis.Id, joints, mateLimits, 180d, sizeMm, out bounded) ?? RigAxisRange.Widest(axis.Id, joints, mateLimits, 180d, sizeMm);
                        if (range != null) {
                            rows.Add(System.Tuple.Create<CyreNia.Model.Axis, double, double>(axis, range.Item1, range.Item2));
                        }
                    }
                }
            }
            // The stale ids are copied to a list first, because removing from axisJogs while
            // enumerating its keys would throw.
            System.Collections.Generic.List<System.Guid> stale = System.Linq.Enumerable.ToList<System.Guid>(System.Linq.Enumerable.Where<System.Guid>((System.Collections.Generic.IEnumerable<System.Guid>)axisJogs.Keys, new System.Func<System.Guid, bool>((System.Guid id) => {
                return System.Linq.Enumerable.All<System.Tuple<CyreNia.Model.Axis, double, double>>((System.Collections.Generic.IEnumerable<System.Tuple<CyreNia.Model.Axis, double, double>>)rows, new System.Func<System.Tuple<CyreNia.Model.Axis, double, double>, bool>((System.Tuple<CyreNia.Model.Axis, double, double> r) => {
                    return r.Item1.Id != id;
                } ));
            } )));
            foreach (System.Guid id in stale) {
                axisJogs.Remove(id);
            }
            // EndJogState restores only when no jog remains, so an active key jog keeps the
            // snapshot alive.
            if (stale.Count > 0) {
                EndJogState();
                poseDirty = true;
            }
            AxisJog.Refresh(rows);
        }
        /// <summary>
        /// Pairs each non-joint solver drive with its mate, but only when the rig has a mate drive
        /// with that key that is driven by at least one axis. Returns an empty list when there is
        /// no solver or rig, or when mates are not used.
        /// </summary>
        private System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<CyreNia.Model.IAxisDriven, Mate>> MateLimits() {
            System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<CyreNia.Model.IAxisDriven, Mate>> limits = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<CyreNia.Model.IAxisDriven, Mate>>();
            if (solver == null || rig == null || !UsesMates) {
                return limits;
            }
            foreach (MateDriveInfo info in System.Linq.Enumerable.Where<MateDriveInfo>((System.Collections.Generic.IEnumerable<MateDriveInfo>)solver.Drives, new System.Func<MateDriveInfo, bool>((MateDriveInfo d) => {
                return !d.IsJoint;
            } ))) {
                CyreNia.Model.MateDrive mateDrive = rig.MateDrive(info.Key);
                if (mateDrive != null && System.Linq.Enumerable.Any<System.Guid>(mateDrive.DriveAxes())) {
                    limits.Add(new System.Collections.Generic.KeyValuePair<CyreNia.Model.IAxisDriven, Mate>((CyreNia.Model.IAxisDriven)mateDrive, info.Mate));
                }
            }
            return limits;
        }
        /// <summary>
        /// Notifies every drive card whose key matches. DriveCards includes joint nodes that have a
        /// drive and all drive nodes, so both kinds of card refresh.
        /// </summary>
        private void RaiseJog(string key) {
            foreach (DriveSetupViewModel card in DriveCards()) {
                if (card.Key == key) {
                    card.RaiseJog();
                }
            }
        }
        private System.Collections.Generic.IEnumerable<DriveSetupViewModel> DriveCards() {
            return System.Linq.Enumerable.Concat<DriveSetupViewModel>(System.Linq.Enumerable.Select<JointNode, DriveSetupViewModel>(System.Linq.Enumerable.Where<JointNode>(System.Linq.Enumerable.OfType<JointNode>((System.Collections.IEnumerable)nodes.Values), new System.Func<JointNode, bool>((JointNode j) => {
                return j.Drive != null;
            } )), new System.Func<JointNode, DriveSetupViewModel>((JointNode j) => {
                return j.Drive;
            } )), System.Linq.Enumerable.Select<DriveNode, DriveSetupViewModel>(System.Linq.Enumerable.OfType<DriveNode>((System.Collections.IEnumerable)nodes.Values), new System.Func<DriveNode, DriveSetupViewModel>((DriveNode d) => {
                return d.Drive;
            } )));
        }
        public string SourceText {
            // Bindings never receive null; an unset value reads as an empty string.
            get { return sourceText ?? string.Empty; }
            private set { base.Set<string>(ref sourceText, value, false, "SourceText"); }
        }
        public System.Collections.ObjectModel.ObservableCollection<CyreNia.Model.Show> ShowChoices {
            get;
            private set;
        }
        /// <summary>
        /// Switching shows ends all jogs and pauses before the swap. Pause sets windowMs from the
        /// running clock, and that value is then reset to 0 for the new show. Tracks are marked
        /// dirty only in the window, because TrackedShow reads windowShow only there.
        /// </summary>
        public CyreNia.Model.Show WindowShow {
            get {
                return windowShow;
            }
            set {
                if ((object)windowShow == (object)value) { return; }
                EndJog();
                EndAxisJogs();
                Pause();
                windowShow = value;
                WatchShows();
                windowMs = 0d;
                if (InWindow) { tracksDirty = true; }
                poseDirty = true;
                this.RaisePropertyChanged("WindowShow");
                RaiseTransport();
            }
        }
        private CyreNia.Model.Show TrackedShow {
            get {
                if (!InWindow) { return show; }
                return windowShow;
            }
        }
        public double LengthSeconds {
            get {
                if (tracks == null) { return 0d; }
                return tracks.LengthMs / 1000d;
            }
        }
        public double TimeSeconds {
            get {
                return timeSeconds;
            }
            set {
                // Changes smaller than 1e-6 s are ignored and do not pause playback. Outside the
                // window, or with no window show, scrubbing does nothing.
                if (System.Math.Abs(timeSeconds - value) < 1e-06) { return; }
                if (!CanScrub) { return; }
                EndJog();
                EndAxisJogs();
                Pause();
                // Negative times are clamped to 0, so setting -2 s reports 0 s.
                windowMs = System.Math.Max(0d, value * 1000d);
                poseDirty = true;
                SetTime(windowMs / 1000d);
            }
        }
        public bool CanScrub {
            get {
                return InWindow && windowShow != null;
            }
        }
        public bool IsPlaying {
            get {
                return isPlaying;
            }
            private set {
                if (isPlaying == value) { return; }
                base.Set<bool>(ref isPlaying, value, false, "IsPlaying");
                FollowPlay();
            }
        }
        /// <summary>
        /// The play timer runs only while playing in a Window host. It then replaces the idle timer
        /// and holds FineClock. The early return when nothing changes keeps Hold and Release
        /// paired. On stop, the idle timer restarts only if the view model is active.
        /// </summary>
        private void FollowPlay() {
            bool playTicks = isPlaying && Host == ModelHost.Window;
            if (playTicks == playTimer.IsEnabled) { return; }
            if (playTicks) {
                timer.Stop();
                FineClock.Hold(this);
                playTimer.Start();
                return;
            }
            playTimer.Stop();
            FineClock.Release(this);
            if (IsActive) { timer.Start(); }
        }
        internal bool PlayTickRuns {
            get {
                return playTimer.IsEnabled;
            }
        }
        internal bool IdleTickRuns {
            get {
                return timer.IsEnabled;
            }
        }
        private bool CanPlay() {
            return CanScrub;
        }
        private void RaiseTransport() {
            this.RaisePropertyChanged("CanScrub");
            PlayCommand.RaiseCanExecuteChanged();
            StopCommand.RaiseCanExecuteChanged();
        }
        private void PlayOrPause() {
            if (isPlaying) {
                Pause();
                return;
            }
            double from = windowMs;
            // Playing from or past the end restarts from the beginning. With a 10000 ms track and
            // windowMs at 10000, play starts at 0.
            if (tracks != null && from >= tracks.LengthMs) { from = 0d; }
            playFromMs = new System.Nullable<double>(from);
            playWatch.Restart();
            IsPlaying = true;
            EndJog();
            EndAxisJogs();
        }
        private void Stop() {
            EndJog();
            EndAxisJogs();
            Pause();
            windowMs = 0d;
            poseDirty = true;
            SetTime(0d);
        }
        /// <summary>
        /// Freezes the clock at the start time plus the elapsed time. This value is not clamped
        /// here. When playback runs past the end, Step overwrites windowMs with the track length.
        /// </summary>
        private void Pause() {
            if (!isPlaying) { return; }
            windowMs = playFromMs.GetValueOrDefault() + playWatch.Elapsed.TotalMilliseconds;
            playWatch.Stop();
            playFromMs = default(System.Nullable<double>);
            IsPlaying = false;
        }
        internal double NowMs {
            get {
                bool ended;
                return ModelMs(out ended);
            }
        }
        /// <summary>
        /// Outside the window the time follows the cursor. While playing in the window it is the
        /// start time plus the elapsed time, clamped to the track length, with ended set. Starting
        /// at 2000 ms with 9000 ms elapsed on a 10000 ms track returns 10000 and sets ended. When
        /// paused it is windowMs.
        /// </summary>
        private double ModelMs(out bool ended) {
            ended = false;
            if (!InWindow) { return cursor.CursorSeconds * 1000d; }
            if (isPlaying && playFromMs.HasValue) {
                double at = playFromMs.Value + playWatch.Elapsed.TotalMilliseconds;
                if (tracks != null && at >= tracks.LengthMs) {
                    ended = true;
                    return tracks.LengthMs;
                }
                return at;
            }
            return windowMs;
        }
        private void Timer_Tick(object sender, System.EventArgs e) { Step(); TimingBurst.FlushIdle(); }
        /// <summary>
        /// Merges a burst of cursor moves into one Step queued at Loaded priority. Moves that
        /// arrive while a step is queued are ignored.
        /// </summary>
        private void Cursor_CursorMoved(object sender, System.EventArgs e) {
            if (cursorStepQueued || !FollowsCursor) { return; }
            cursorStepQueued = true;
            cursorQueuedAt = TimingBurst.NowMs();
            timer.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, (System.Delegate)new System.Action(CursorStep));
        }
        /// <summary>
        /// The flag is cleared first so a cursor move during Step can queue another step. The two
        /// timing fields hold real values only for the duration of this Step call and are reset to
        /// NaN afterwards.
        /// </summary>
        private void CursorStep() {
            cursorStepQueued = false;
            if (!FollowsCursor) { return; }
            double now = TimingBurst.NowMs();
            afterCursorMs = now - TimingBurst.CursorMovedAt;
            queuedMs = now - cursorQueuedAt;
            Step();
            afterCursorMs = double.NaN;
            queuedMs = double.NaN;
        }
        /// <summary>
        /// The pose follows the cursor only in the Pane host, outside Axes mode, and when the
        /// current mode has no live source.
        /// </summary>
        private bool FollowsCursor {
            get {
                if (Host == ModelHost.Pane && dataService.Mode != Modes.Axes) {
                    return !LiveSources.For(dataService.Mode, dataService.CreateMode).HasValue;
                }
                return false;
            }
        }
        internal void Step() {
            if (!IsActive || rig == null) { return; }
            // Tracks are captured once per dirty flag, and the pose is forced to rebuild because
            // every value may have changed.
            if (tracksDirty) {
                tracks = RigTracks.Capture(TrackedShow, editProfileId, editMarkers, editIntervalMs);
                tracksDirty = false;
                poseDirty = true;
                this.RaisePropertyChanged("LengthSeconds");
            }
            System.Nullable<LiveSource> source;
            bool ended;
            double ms;
            if (InWindow) { source = null; } else { source = LiveSources.For(dataService.Mode, dataService.CreateMode); }
            ms = ModelMs(out ended);
            // When playback passes the end it pauses and pins windowMs to the track length. ms is
            // already clamped to that length.
            if (ended) {
                Pause();
                windowMs = (tracks != null) ? tracks.LengthMs : 0;
            }
            SetTime(ms / 1000d);
            // The source text is updated on every tick, even when the pose below is skipped.
            SourceText = SourceFor(source, ms) + ((poseProblem.Length > 0) ? " · " + poseProblem : string.Empty);
            System.Collections.Generic.Dictionary<string, double> values = DriveValuesAt(ms);
            // Re-posing is skipped when nothing forces it and every drive value matches the last
            // values within 1e-9.
            if (!poseDirty && lastValues != null && SameValues(values, lastValues)) { return; }
            lastValues = values;
            poseDirty = false;
            Pose(values);
        }
        private void SetTime(double seconds) {
            if (System.Math.Abs(timeSeconds - seconds) < 1e-06) { return; }
            timeSeconds = seconds;
            this.RaisePropertyChanged("TimeSeconds");
        }
        /// <summary>
        /// Formats with the current culture. In the window, 1.5 s into a 12 s show reads "1.50 s of
        /// 12.0 s".
        /// </summary>
        private string SourceFor(System.Nullable<LiveSource> source, double ms) {
            string at = (ms / 1000d).ToString("0.00", (System.IFormatProvider)System.Globalization.CultureInfo.CurrentCulture) + " s";
            if (InWindow) {
                if (windowShow == null) { return "No show"; }
                return at + " of " + LengthSeconds.ToString("0.0", (System.IFormatProvider)System.Globalization.CultureInfo.CurrentCulture) + " s";
            }
            // Comparing a null source with Record is false, so a missing source falls through to
            // the later checks.
            if (source == LiveSource.Record) { return "Live: Record"; }
            if (source.GetValueOrDefault() == LiveSource.Test) { return "Live: Test run"; }
            if (dataService.Mode == Modes.Axes) { return "Live: motors"; }
            if (show == null) { return "No show"; }
            return show.Name + " at " + at;
        }
        /// <summary>
        /// Gives the live position of an axis, or null. In the window only axis jogs count. Outside
        /// it, the live feed's last sample for the axis's profile is used first. Failing that, in a
        /// live mode or Axes mode, a connected axis's UnroundedPosition is used.
        /// </summary>
        private System.Nullable<double> LivePosition(System.Guid axisId) {
            System.Nullable<LiveSource> source;
            if (InWindow) {
                double jogged;
                if (!axisJogs.TryGetValue(axisId, out jogged)) { return null; }
                return new System.Nullable<double>(jogged);
            }
            source = LiveSources.For(dataService.Mode, dataService.CreateMode);
            if (source.HasValue && tracks != null) {
                System.Guid profileId = tracks.ProfileOf(axisId);
                if (profileId != System.Guid.Empty) {
                    System.Collections.Generic.IList<double> samples = feed.Samples(source.Value, profileId);
                    // The last sample in the list is used; an empty list falls through to the
                    // connected-axis check.
                    if (samples.Count > 0) { return new System.Nullable<double>(samples[samples.Count - 1]); }
                }
            }
            if (source.HasValue || dataService.Mode == Modes.Axes) {
                CyreNia.Model.Axis axis = (project != null) ? System.Linq.Enumerable.FirstOrDefault<CyreNia.Model.Axis>((System.Collections.Generic.IEnumerable<CyreNia.Model.Axis>)project.Axes, new System.Func<CyreNia.Model.Axis, bool>((CyreNia.Model.Axis candidate) => {
                    return candidate.Id == axisId;
                } )) : null;
                if (axis != null && axis.IsConnected) { return new System.Nullable<double>(axis.UnroundedPosition); }
            }
            return null;
        }
        /// <summary>
        /// Equal counts plus every current key being found in previous means the key sets match,
        /// since dictionary keys are unique.
        /// </summary>
        private static bool SameValues<T>(System.Collections.Generic.Dictionary<T, double> current, System.Collections.Generic.Dictionary<T, double> previous) {
            if (current.Count != previous.Count) { return false; }
            foreach (System.Collections.Generic.KeyValuePair<T, double> pair in current) {
                double other;
                if (!previous.TryGetValue(pair.Key, out other) || System.Math.Abs(other - pair.Value) > 1e-09) { return false; }
            }
            return true;
        }
        /// <summary>
        /// Builds the value for each solver drive at the given time, keyed by drive key. Angles are
        /// in radians.
        /// </summary>
        internal System.Collections.Generic.Dictionary<string, double> DriveValuesAt(double ms) {
            System.Collections.Generic.Dictionary<string, double> values = new System.Collections.Generic.Dictionary<string, double>();
            if (solver == null || rig == null) { return values; }
            // This gathers every axis that drives a joint or mate drive. An axis shared by two
            // drives can appear twice.
            System.Collections.Generic.IEnumerable<System.Guid> axes = System.Linq.Enumerable.Concat<System.Guid>(System.Linq.Enumerable.SelectMany<CyreNia.Model.RigJoint, System.Guid>((System.Collections.Generic.IEnumerable<CyreNia.Model.RigJoint>)rig.Joints, new System.Func<CyreNia.Model.RigJoint, System.Collections.Generic.IEnumerable<System.Guid>>((CyreNia.Model.RigJoint j) => {
                return j.DriveAxes();
            } )), System.Linq.Enumerable.SelectMany<CyreNia.Model.MateDrive, System.Guid>((System.Collections.Generic.IEnumerable<CyreNia.Model.MateDrive>)rig.MateDrives, new System.Func<CyreNia.Model.MateDrive, System.Collections.Generic.IEnumerable<System.Guid>>((CyreNia.Model.MateDrive d) => {
                return d.DriveAxes();
            } )));
            // RigPositions.At resolves positions from the tracks at this time, with LivePosition
            // given as a callback.
            System.Collections.Generic.Dictionary<System.Guid, double> positions = RigPositions.At(axes, tracks, ms, new System.Func<System.Guid, System.Nullable<double>>(LivePosition));
            System.Func<System.Guid, System.Nullable<double>> position = (System.Func<System.Guid, System.Nullable<double>>)((System.Guid id) => {
                double found;
                return positions.TryGetValue(id, out found) ? new System.Nullable<double>(found) : default(System.Nullable<double>);
            });
            MateDriveInfo jogged = (jogKey != null) ? System.Linq.Enumerable.FirstOrDefault<MateDriveInfo>((System.Collections.Generic.IEnumerable<MateDriveInfo>)solver.Drives, new System.Func<MateDriveInfo, bool>((MateDriveInfo d) => {
                return d.Key == jogKey;
            } )) : null;
            CyreNia.Model.RigJoint joggedJoint = (jogged != null && jogged.IsJoint) ? System.Linq.Enumerable.FirstOrDefault<CyreNia.Model.RigJoint>((System.Collections.Generic.IEnumerable<CyreNia.Model.RigJoint>)rig.Joints, new System.Func<CyreNia.Model.RigJoint, bool>((CyreNia.Model.RigJoint j) => {
                return j.Id == jogged.Mate.JointId;
            } )) : null;
            // Jogging a passive or following joint leaves out every other drive in its group, so
            // the solver can move them freely. A value of -1 means no group is left out.
            int skipGroup = (joggedJoint != null && (joggedJoint.IsPassive || joggedJoint.IsFollowing)) ? jogged.Group : -1;
            foreach (MateDriveInfo info in solver.Drives) {
                double value;
                if (info.Key == jogKey) {
                    value = jogValue;
                } else {
                    // Joints that are passive or following never get a value of their own unless
                    // they are the one being jogged.
                    if (skipGroup >= 0 && info.Group == skipGroup) { continue; }
                    if (info.IsJoint) {
                        CyreNia.Model.RigJoint joint = System.Linq.Enumerable.FirstOrDefault<CyreNia.Model.RigJoint>((System.Collections.Generic.IEnumerable<CyreNia.Model.RigJoint>)rig.Joints, new System.Func<CyreNia.Model.RigJoint, bool>((CyreNia.Model.RigJoint j) => {
                            return j.Id == info.Mate.JointId;
                        } ));
                        if (joint == null || joint.IsPassive || joint.IsFollowing) { continue; }
                        value = joint.ValueAt(position);
                    } else {
                        CyreNia.Model.MateDrive mateDrive = rig.MateDrive(info.Key);
                        if (mateDrive == null) { continue; }
                        // A mate drive is included only when at least one of its axes has a
                        // resolved position.
                        if (!System.Linq.Enumerable.Any<System.Guid>(mateDrive.DriveAxes(), new System.Func<System.Guid, bool>(positions.ContainsKey))) { continue; }
                        value = mateDrive.ValueAt(position);
                    }
                }
                // Angle values are multiplied by pi/180, so 90 becomes about 1.5708. Non-angle
                // values pass through unchanged.
                values[info.Key] = info.Mate.IsAngle ? value * 3.141592653589793d / 180d : value;
            }
            return values;
        }
    }
}
