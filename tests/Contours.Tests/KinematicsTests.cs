/*
 * Tests the model rig. MatesFile reads a JSON export of CAD mates into a MatesDocument and refuses
 * other formats or versions with a ModelFileException. StepConverter supplies its cache check,
 * cache path and command line. A ModelRig goes through DataContractSerializer and back, and the
 * two are compared by memento. RigJoint values, following and passiveness, and the body tree that
 * RigTree reads from the joints, are checked on the rig that SmallRig builds.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using CyreNia.Model;
using Xunit;

namespace CyreNia.Tests
{
    public class KinematicsTests
    {
        /// <summary>A lid hinged on a base, with a limit angle and a sweep path: the README's example, and a little more.</summary>
        private const string LidMates = @"{
  ""format"": ""contours-solidworks-mates"", ""version"": 1, ""solidworks"": ""SOLIDWORKS 2024"", ""units"": ""metres"",
  ""components"": [
    {""name"": ""Base-1"", ""file"": ""Base.SLDPRT"", ""fixed"": true, ""visible"": 1,
     ""transform"": [1,0,0, 0,1,0, 0,0,1, 0,0,0]},
    {""name"": ""Lid-1"", ""file"": ""Lid.SLDPRT"", ""parent"": ""Box-1"", ""visible"": 1, ""solving"": 1,
     ""transform"": [1,0,0, 0,1,0, 0,0,1, 0.05,0,0], ""box"": [0.05,-0.01,0, 0.15,0.01,0.01]}],
  ""mates"": [
    {""name"": ""LimitAngle1"", ""in"": ""Box-1"", ""feature"": ""MateLimitAngleDim"", ""type"": 6, ""warning"": true, ""error"": 2,
     ""dimensions"": [{""value"": 0.25}], ""minimum"": 0, ""maximum"": 1.5708,
     ""entities"": [
       {""component"": ""Base-1"", ""kind"": 3, ""selection"": 2, ""params"": [0.05,0,0, 1,0,0, 0,0], ""transform"": [1,0,0, 0,1,0, 0,0,1, 0,0,0]},
       {""found"": ""assembly"", ""kind"": 3, ""selection"": 4, ""params"": [0.05,0,0, 1,0,0, 0,0]}]},
    {""name"": ""Concentric1"", ""type"": 1, ""suppressed"": true}],
  ""paths"": [{""component"": ""Lid-1"", ""feature"": ""Sweep1"", ""radius"": 0.002, ""closed"": false, ""points"": [[0,0,0], [0.01,0,0]]}]
}";

        /// <summary>
        /// Wraps the JSON text in a UTF-8 stream, since MatesFile.Read takes a stream.
        /// </summary>
        private static MatesDocument Read(string json)
        {
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                return MatesFile.Read(stream);
        }

        [Fact]
        public void MatesFileReadsComponentsMatesSidesAndPaths()
        {
            var doc = Read(LidMates);

            Assert.Equal("SOLIDWORKS 2024", doc.SolidWorks);
            Assert.Equal(2, doc.Components.Count);
            var lid = doc.Components[1];
            Assert.Equal("Lid-1", lid.Name);
            // Parent names Box-1 even though no component of that name is listed; the reader keeps
            // the name as written.
            Assert.Equal("Box-1", lid.Parent);
            // The lid has no fixed key, so it reads false.
            Assert.False(lid.Fixed);
            Assert.True(doc.Components[0].Fixed);
            Assert.Equal(1, lid.Solving);
            // The transform is kept flat as twelve numbers. Index 9 opens the last three, and here
            // it holds the 0.05 offset.
            Assert.Equal(12, lid.Transform.Length);
            Assert.Equal(0.05, lid.Transform[9]);
            Assert.Equal(6, lid.Box.Length);

            var limit = doc.Mates[0];
            Assert.Equal(6, limit.Type);
            Assert.Equal("Box-1", limit.In);
            Assert.True(limit.Warning);
            Assert.Equal(2, limit.Error);
            Assert.Equal(0.25, limit.Dimensions[0].Value);
            Assert.Equal(0.0, limit.Minimum);
            Assert.Equal(1.5708, limit.Maximum);
            Assert.Equal(2, limit.Entities.Count);
            Assert.Equal("Base-1", limit.Entities[0].Component);
            Assert.Equal(3, limit.Entities[0].Kind);
            Assert.Equal(8, limit.Entities[0].Params.Length);
            // Only the first entity carries its component's transform. The second, found in the
            // assembly, gives null.
            Assert.Equal(12, limit.Entities[0].ComponentTransform.Length);
            Assert.Equal("assembly", limit.Entities[1].Found);
            Assert.Equal(4, limit.Entities[1].Selection);
            Assert.Null(limit.Entities[1].ComponentTransform);

            // A mate with no limit has no ends; one with nothing in it still reads.
            Assert.Null(doc.Mates[1].Minimum);
            // With no entities key, Entities stays null on a mate. The top-level lists instead
            // come back empty, as the next test shows.
            Assert.True(doc.Mates[1].Suppressed);
            Assert.Null(doc.Mates[1].Entities);

            Assert.Equal(0.002, doc.Paths[0].Radius);
            Assert.Equal(2, doc.Paths[0].Points.Count);
            // Nothing in this file is reported as a problem.
            Assert.Empty(doc.Problems);
        }

        [Fact]
        public void MatesFileMakesMissingListsEmpty()
        {
            // A file with only format and version still reads, and each missing list comes back
            // empty rather than null.
            var doc = Read(@"{""format"": ""contours-solidworks-mates"", ""version"": 1}");
            Assert.Empty(doc.Components);
            Assert.Empty(doc.Mates);
            Assert.Empty(doc.Problems);
            Assert.Empty(doc.Paths);
        }

        [Fact]
        public void MatesFileRefusesAnotherVersionOrFormat()
        {
            // The message names the version that was found.
            var version = Assert.Throws<ModelFileException>(() => Read(LidMates.Replace(@"""version"": 1", @"""version"": 2")));
            Assert.Contains("version 2", version.Message);

            var format = Assert.Throws<ModelFileException>(() => Read(@"{""format"": ""something-else"", ""version"": 1}"));
            Assert.Contains("isn't a Contours mates file", format.Message);

            // Text that is not JSON at all also gives a ModelFileException.
            Assert.Throws<ModelFileException>(() => Read("this is no JSON"));
        }

        [Fact]
        public void MatesFileIsBesideItsModelAndTryReadSaysWhyNot()
        {
            var folder = Path.Combine(Path.GetTempPath(), "contours-mates-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                var model = Path.Combine(folder, "Arm.glb");
                // The mates file takes the model's name without its extension, adds
                // .contours-mates.json, and sits in the same folder.
                var beside = MatesFile.Beside(model);
                Assert.Equal(Path.Combine(folder, "Arm.contours-mates.json"), beside);

                string error;
                // A missing file gives null and a reason instead of throwing.
                Assert.Null(MatesFile.TryRead(beside, out error));
                Assert.StartsWith("The mates file couldn't be read", error);

                File.WriteAllText(beside, LidMates.Replace(@"""version"": 1", @"""version"": 3"));
                // A file of the wrong version also gives null, and the reason names the version.
                Assert.Null(MatesFile.TryRead(beside, out error));
                Assert.Contains("version 3", error);

                File.WriteAllText(beside, LidMates);
                var doc = MatesFile.TryRead(beside, out error);
                Assert.Null(error);
                Assert.Equal(2, doc.Components.Count);
            }
            finally
            {
                // The recursive delete also removes the mates file written into the folder.
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void StepConverterConvertsOnlyWhatIsNewerAndQuotesItsPaths()
        {
            var step = new DateTime(2025, 1, 2, 0, 0, 0, DateTimeKind.Utc);
            // Converting is needed when there is no cached output or it is older than the source.
            // A cache written after the source is kept.
            Assert.True(StepConverter.NeedsConverting(step, null));
            Assert.True(StepConverter.NeedsConverting(step, step.AddMinutes(-1)));
            Assert.False(StepConverter.NeedsConverting(step, step.AddMinutes(1)));
            // The cache sits beside the source, with .glb added to its full name.
            Assert.Equal(@"C:\m\Arm.step.glb", StepConverter.CachePathFor(@"C:\m\Arm.step"));
            // Each path is quoted, so one with a space stays a single argument.
            Assert.Equal("-I -B \"T\\step2glb.py\" \"in put.step\" \"out.glb\"",
                StepConverter.Arguments("T\\step2glb.py", "in put.step", "out.glb"));
        }

        /// <summary>A rig with a little of everything the project file keeps of it.</summary>
        private static ModelRig SmallRig(out RigJoint hinge, out RigJoint follower)
        {
            // One id is shared: the hinge's axis and the mate drive on LimitAngle1 both read it.
            var axis = Guid.NewGuid();
            var rig = new ModelRig { ModelFile = "Arm.glb", LengthUnit = ModelLengthUnit.Millimetres, Up = ModelUp.Z, UseMates = true };
            var arm = new RigBody("Arm");
            arm.Parts.Add("Assembly/Arm-1");
            var jaw = new RigBody("Jaw");
            jaw.Parts.Add("Assembly/Jaw-1");
            rig.Bodies.Add(arm);
            rig.Bodies.Add(jaw);
            // The hinge turns Arm from the shared axis at scale 2 plus offset 10, limited to -45
            // to 90. One more drive adds half of another axis.
            hinge = new RigJoint("Shoulder") { ChildBody = arm.Id, Type = RigJointType.Revolute, AxisId = axis, Scale = 2, Offset = 10, Minimum = -45, Maximum = 90 };
            hinge.Place(1, 2, 3, 0, 0, 1);
            hinge.Drives.Add(new RigDrive { AxisId = Guid.NewGuid(), Scale = 0.5 });
            // Jaw hangs from Arm and follows the hinge. As a Screw it reads back as the Slide
            // kind, so its value is not an angle.
            follower = new RigJoint("Jaw") { ChildBody = jaw.Id, ParentBody = arm.Id, Type = RigJointType.Screw, Lead = 4, FollowsJoint = hinge.Id, FollowRatio = -1 };
            rig.Joints.Add(hinge);
            rig.Joints.Add(follower);
            rig.MateDrives.Add(new MateDrive("Lid-1/LimitAngle1") { AxisId = axis, Scale = 3, Offset = 1 });
            rig.MateOverrides.Add(new MateOverride("Concentric1", 1, false) { Off = true, ByBuild = true });
            rig.MateOverrides.Add(new MateOverride("LimitDistance1", 5, true) { Flip = true, Maximum = 45 });
            rig.AddModel("Clamp.glb", "Clamp");
            rig.SetPartName("Assembly/Arm-1", "Upper arm");
            return rig;
        }

        [Fact]
        public void RigComesBackFromTheProjectFileAsItWent()
        {
            var rig = SmallRig(out var hinge, out _);
            // Writes the rig and reads it back through DataContractSerializer, then compares the
            // two by memento.
            var serializer = new DataContractSerializer(typeof(ModelRig));
            ModelRig back;
            using (var stream = new MemoryStream())
            {
                serializer.WriteObject(stream, rig);
                stream.Position = 0;
                back = (ModelRig)serializer.ReadObject(stream);
            }

            Assert.True(rig.CreateMemento().Equals(back.CreateMemento()));
            var shoulder = back.Joint(hinge.Id);
            Assert.Equal(RigJointType.Revolute, shoulder.Type);
            Assert.Equal(90, shoulder.Maximum);
            Assert.Equal(0.5, shoulder.Drives.Single().Scale);
            Assert.Equal(RigJointType.Screw, back.Joints[1].Type);
            Assert.Equal(RigJointKind.Slide, back.Joints[1].Kind);
            Assert.True(back.MateOverride("LimitDistance1").Flip);
            Assert.True(back.MateOverride("Concentric1").ByBuild);
            Assert.Equal("Upper arm", back.PartNameOf("Assembly/Arm-1"));
            Assert.Equal(ModelUp.Z, back.Up);

            // Changing one follow ratio on the copy breaks equality, so the memento covers that
            // field.
            back.Joints[1].FollowRatio = 2;
            Assert.False(rig.CreateMemento().Equals(back.CreateMemento()));
        }

        [Fact]
        public void JointsDriveFreeOrFollowAsTheSolverTakesThem()
        {
            var rig = SmallRig(out var hinge, out var follower);

            // value = offset + scale × its axis + each drive's scale × its axis, clamped to the limits; degrees here.
            Assert.Equal(10 + 2 * 20 + 0.5 * 8, hinge.ValueAt(id => id == hinge.AxisId ? 20 : 8));
            // An input of 100 lies far past the upper limit and clamps to 90. With Invert set, the
            // same input lands on -45, the lower limit.
            Assert.Equal(90, hinge.ValueAt(100.0));
            hinge.Invert = true;
            Assert.Equal(-45, hinge.ValueAt(100.0));
            Assert.True(hinge.ValueIsAngle);
            Assert.False(follower.ValueIsAngle);

            // A follower is not passive, and is left to follow; a ball is always passive and has no value.
            Assert.True(follower.IsFollowing);
            Assert.False(follower.IsPassive);
            // Making the hinge follow the follower would loop, since the follower already follows
            // the hinge. The reverse is the tie that already exists.
            Assert.True(rig.WouldLoop(hinge, follower.Id));
            Assert.False(rig.WouldLoop(follower, hinge.Id));
            // Turned into a Ball, the follower loses its value and its following and becomes
            // passive.
            follower.Type = RigJointType.Ball;
            Assert.False(follower.HasValue);
            Assert.False(follower.IsFollowing);
            Assert.True(follower.IsPassive);

            // The body tree comes from the joints: a loop in a file leaves its bodies floating.
            Assert.Equal(rig.Bodies[0].Id, RigTree.ParentOf(rig, rig.Bodies[1].Id));
            Assert.True(RigTree.IsUnder(rig, rig.Bodies[1].Id, rig.Bodies[0].Id));
            // Arm cannot take Jaw as its parent, since Jaw is already under it.
            Assert.DoesNotContain(rig.Bodies[1], RigTree.ParentChoices(rig, rig.Bodies[0]));
            // Pointing the hinge's parent at Jaw makes Arm and Jaw each other's parent. That loop
            // leaves Jaw with no parent: Guid.Empty.
            hinge.ParentBody = rig.Bodies[1].Id;
            Assert.Equal(Guid.Empty, RigTree.ParentOf(rig, rig.Bodies[1].Id));
        }
    }
}
