using System;
using System.IO;
using System.Text;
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
            Assert.Equal("Box-1", lid.Parent);
            Assert.False(lid.Fixed);
            Assert.True(doc.Components[0].Fixed);
            Assert.Equal(1, lid.Solving);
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
            Assert.Equal(12, limit.Entities[0].ComponentTransform.Length);
            Assert.Equal("assembly", limit.Entities[1].Found);
            Assert.Equal(4, limit.Entities[1].Selection);
            Assert.Null(limit.Entities[1].ComponentTransform);

            // A mate with no limit has no ends; one with nothing in it still reads.
            Assert.Null(doc.Mates[1].Minimum);
            Assert.True(doc.Mates[1].Suppressed);
            Assert.Null(doc.Mates[1].Entities);

            Assert.Equal(0.002, doc.Paths[0].Radius);
            Assert.Equal(2, doc.Paths[0].Points.Count);
            Assert.Empty(doc.Problems);
        }

        [Fact]
        public void MatesFileMakesMissingListsEmpty()
        {
            var doc = Read(@"{""format"": ""contours-solidworks-mates"", ""version"": 1}");
            Assert.Empty(doc.Components);
            Assert.Empty(doc.Mates);
            Assert.Empty(doc.Problems);
            Assert.Empty(doc.Paths);
        }

        [Fact]
        public void MatesFileRefusesAnotherVersionOrFormat()
        {
            var version = Assert.Throws<ModelFileException>(() => Read(LidMates.Replace(@"""version"": 1", @"""version"": 2")));
            Assert.Contains("version 2", version.Message);

            var format = Assert.Throws<ModelFileException>(() => Read(@"{""format"": ""something-else"", ""version"": 1}"));
            Assert.Contains("isn't a Contours mates file", format.Message);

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
                var beside = MatesFile.Beside(model);
                Assert.Equal(Path.Combine(folder, "Arm.contours-mates.json"), beside);

                string error;
                Assert.Null(MatesFile.TryRead(beside, out error));
                Assert.StartsWith("The mates file couldn't be read", error);

                File.WriteAllText(beside, LidMates.Replace(@"""version"": 1", @"""version"": 3"));
                Assert.Null(MatesFile.TryRead(beside, out error));
                Assert.Contains("version 3", error);

                File.WriteAllText(beside, LidMates);
                var doc = MatesFile.TryRead(beside, out error);
                Assert.Null(error);
                Assert.Equal(2, doc.Components.Count);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void StepConverterConvertsOnlyWhatIsNewerAndQuotesItsPaths()
        {
            var step = new DateTime(2025, 1, 2, 0, 0, 0, DateTimeKind.Utc);
            Assert.True(StepConverter.NeedsConverting(step, null));
            Assert.True(StepConverter.NeedsConverting(step, step.AddMinutes(-1)));
            Assert.False(StepConverter.NeedsConverting(step, step.AddMinutes(1)));
            Assert.Equal(@"C:\m\Arm.step.glb", StepConverter.CachePathFor(@"C:\m\Arm.step"));
            Assert.Equal("-I -B \"T\\step2glb.py\" \"in put.step\" \"out.glb\"",
                StepConverter.Arguments("T\\step2glb.py", "in put.step", "out.glb"));
        }
    }
}
