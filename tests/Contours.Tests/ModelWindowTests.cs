using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;
using CyreNia.Model;
using CyreNia.ViewModel;
using Xunit;

namespace CyreNia.Tests
{
    /// <summary>
    /// The Model window's jobs as far as they run without WPF (its view model, the solver and the scene hold
    /// Media3D types and do not load here). Undo and redo of rig edits as the view model runs them: a step
    /// is the rig's save text without its view and AI history, recorded when the rig's memento changes, and
    /// an undo takes the rig's setup from the step it goes back to. Playback as Step and DriveValuesAt run
    /// it up to the solver: the show's takes (or the take being edited) as tracks, the live motors over
    /// the plan, and each joint's and mate drive's value from the axes.
    /// </summary>
    public class ModelWindowTests
    {
        /// <summary>The view model's undo members over its RigUndo, as they run it.</summary>
        private sealed class Ledger
        {
            /// <summary>
            /// The undo steps are save texts. seen is the memento of the last recorded or restored
            /// rig state.
            /// </summary>
            private readonly RigUndo undo = new RigUndo();
            private ModelRigMemento seen;

            public bool CanUndo { get { return undo.CanUndo; } }
            public bool CanRedo { get { return undo.CanRedo; } }

            // ResetUndo.
            public void Reset(ModelRig rig) { undo.Reset(Snapshot(rig)); seen = rig.CreateMemento(); }

            // UndoTimer_Tick: a step only when the memento changed.
            public void Tick(ModelRig rig)
            {
                // Before Reset, seen is null, so the first Tick always records.
                ModelRigMemento now = rig.CreateMemento();
                if (seen != null && now.Equals(seen)) return;
                seen = now;
                undo.Record(Snapshot(rig));
            }

            // Undo, Redo and Restore.
            public void Undo(ModelRig rig) { Tick(rig); Restore(rig, undo.Undo()); }
            /// <summary>
            /// Undo ticks first, so an edit not yet recorded becomes a step of its own before
            /// stepping back.
            /// </summary>
            public void Redo(ModelRig rig) { Restore(rig, undo.Redo()); }

            /// <summary>
            /// A null text means there was nothing to undo or redo. After a restore, the memento is
            /// read again so the next Tick does not take the restore for an edit.
            /// </summary>
            private void Restore(ModelRig rig, string xml)
            {
                if (xml == null) return;
                rig.TakeSetupFrom(FromXml(xml));
                undo.Amend(Snapshot(rig));
                seen = rig.CreateMemento();
            }

            // UndoSnapshot over RigXml and RigFromXml.
            private static string Snapshot(ModelRig rig)
            {
                // A serialised round trip gives a copy, so clearing View and AiHistory leaves the
                // live rig's camera and history alone.
                ModelRig copy = FromXml(Xml(rig));
                copy.View = null;
                copy.AiHistory = null;
                return Xml(copy);
            }

            private static string Xml(ModelRig rig)
            {
                var text = new StringBuilder();
                using (XmlWriter writer = XmlWriter.Create(text))
                    new DataContractSerializer(typeof(ModelRig)).WriteObject(writer, rig);
                return text.ToString();
            }

            private static ModelRig FromXml(string xml)
            {
                using (XmlReader reader = XmlReader.Create(new StringReader(xml)))
                    return (ModelRig)new DataContractSerializer(typeof(ModelRig)).ReadObject(reader);
            }
        }

        private static ModelRig Rig()
        {
            var rig = new ModelRig { ModelFile = "Arm.glb", LengthUnit = ModelLengthUnit.Millimetres, Up = ModelUp.Z };
            rig.Bodies.Add(new RigBody("Base"));
            return rig;
        }

        [Fact]
        public void RigEditsUndoAndRedoThroughTheirSnapshots()
        {
            ModelRig rig = Rig();
            var ledger = new Ledger();
            ledger.Reset(rig);
            Assert.False(ledger.CanUndo);

            // New body from a ticked part, then a joint moving it.
            var arm = new RigBody("Arm");
            // The part path is how BodyOf later finds this body.
            arm.Parts.Add("Assembly/Arm-1");
            rig.Bodies.Add(arm);
            ledger.Tick(rig);
            var hinge = new RigJoint("Shoulder") { ChildBody = arm.Id, Type = RigJointType.Revolute };
            rig.Joints.Add(hinge);
            ledger.Tick(rig);

            // The camera moving is no edit.
            rig.View = new RigView(1, 0, 0, 10, 20, 0, 500, 0, 0, 0);
            // Only the view changed, so the memento is equal and no step is recorded.
            ledger.Tick(rig);

            ledger.Undo(rig);
            Assert.Empty(rig.Joints);
            Assert.Equal(new[] { "Base", "Arm" }, rig.Bodies.Select(b => b.Name));
            Assert.Equal("Assembly/Arm-1", rig.BodyOf("Assembly/Arm-1").Parts.Single());

            ledger.Undo(rig);
            Assert.Null(rig.BodyOf("Assembly/Arm-1"));
            Assert.False(ledger.CanUndo);

            ledger.Redo(rig);
            ledger.Redo(rig);
            Assert.Equal(RigJointType.Revolute, rig.Joint(hinge.Id).Type);
            Assert.Equal(arm.Id, rig.JointMoving(arm.Id).ChildBody);
            Assert.False(ledger.CanRedo);
            // The view was never in the snapshots, so undo and redo keep the camera where it was
            // left.
            Assert.Equal(500, rig.View.Distance);

            // An edit after an undo drops what could have been redone.
            ledger.Undo(rig);
            // A new step recorded after an undo leaves nothing to redo.
            rig.SetPartName("Assembly/Arm-1", "Upper arm");
            ledger.Tick(rig);
            Assert.False(ledger.CanRedo);
            ledger.Undo(rig);
            Assert.Null(rig.PartNameOf("Assembly/Arm-1"));
        }

        [Fact]
        public void UndoGoesBackFiftyStepsAtMost()
        {
            ModelRig rig = Rig();
            var ledger = new Ledger();
            ledger.Reset(rig);
            // Reset plus 60 edits make 61 states. Only 50 steps back are kept, so undoing from
            // "Base 60" stops at "Base 10".
            for (int i = 1; i <= 60; i++)
            {
                rig.Bodies[0].Name = "Base " + i;
                ledger.Tick(rig);
            }

            int undone = 0;
            while (ledger.CanUndo)
            {
                ledger.Undo(rig);
                undone++;
            }
            Assert.Equal(50, undone);
            Assert.Equal("Base 10", rig.Bodies[0].Name);
        }
    
        [Fact]
        public void TheModelFollowsTheShowTheEditedTakeAndTheLiveMotors()
        {
            var project = new Project("Rig");
            project.Axes.Add(new Axis("Shoulder", project.AxisProperties));
            project.Axes.Add(new Axis("Lid", project.AxisProperties));
            var show = new Show(project, "Show 1");
            show.Profiles[0].RecordedSample.Interval = 100;
            show.Profiles[0].RecordedSample.YValues = new[] { 0d, 10, 20 }.ToList();
            show.Profiles[1].RecordedSample.Interval = 100;
            show.Profiles[1].RecordedSample.YValues = new[] { 5d, 5 }.ToList();
            Guid shoulder = project.Axes[0].Id, lid = project.Axes[1].Id;

            var rig = new ModelRig();
            var hinge = new RigJoint("Shoulder") { Type = RigJointType.Revolute, AxisId = shoulder, Scale = 2, Offset = 1, Maximum = 90 };
            rig.Joints.Add(hinge);
            var lidDrive = new MateDrive("LimitAngle1") { AxisId = lid, Scale = 3 };
            rig.MateDrives.Add(lidDrive);
            // Every axis the joints and mate drives read, which are the ids positions are asked
            // for.
            var axes = rig.Joints.SelectMany(j => j.DriveAxes()).Concat(rig.MateDrives.SelectMany(d => d.DriveAxes())).ToList();
            Func<Dictionary<Guid, double>, Func<Guid, double?>> positionOf =
                at => id => at.TryGetValue(id, out double v) ? v : (double?)null;

            // The show's plan, at the time cursor or the window's own playback.
            RigTracks tracks = RigTracks.Capture(show, Guid.Empty, null, 0);
            // The longest take sets the length: 3 samples at 100 ms end at 200 ms. The lid's 2
            // samples end at 100 ms.
            Assert.Equal(200, tracks.LengthMs);
            Assert.Equal(show.Profiles[0].Id, tracks.ProfileOf(shoulder));
            Dictionary<Guid, double> at = RigPositions.At(axes, tracks, 100, id => null);
            Assert.Equal(10, at[shoulder], 9);
            // Joint value = Offset + Scale × axis position = 1 + 2 × 10 = 21.
            Assert.Equal(1 + 2 * 10, hinge.ValueAt(positionOf(at)), 9);
            Assert.Equal(3 * 5, lidDrive.ValueAt(positionOf(at)), 9);

            // The take being edited is followed before it is saved; the joint keeps to its limit.
            tracks = RigTracks.Capture(show, show.Profiles[0].Id, new[] { 0d, 40, 80 }, 100);
            at = RigPositions.At(axes, tracks, 200, id => null);
            Assert.Equal(80, at[shoulder], 9);
            Assert.Equal(90, hinge.ValueAt(positionOf(at)), 9);

            // A live motor's position stands over the plan; an axis nothing answers for is left out.
            at = RigPositions.At(axes.Concat(new[] { Guid.NewGuid() }), tracks, 100, id => id == lid ? 7 : (double?)null);
            // The extra id has neither a track nor a live motor, so it is left out. The lid's live
            // 7 replaces its planned 5, giving 3 × 7 = 21.
            Assert.Equal(new[] { shoulder, lid }, at.Keys);
            Assert.Equal(40, at[shoulder], 9);
            Assert.Equal(3 * 7, lidDrive.ValueAt(positionOf(at)), 9);
        }
    }
}
