/*
 * Checks the model rules that the project jobs rest on. A new Show gets one empty profile per axis
 * and measures its length from the takes. An AxisGroup reports which axis it lacks or repeats, and
 * it forgets removed axes. A project memento compares only what is saved, not the view or live
 * axis positions. TwoAxes builds the shared Head and Jaw project with the units given.
 */
using System;
using System.Linq;
using CyreNia.Model;
using Xunit;

namespace CyreNia.Tests
{
    // The rules of the model classes that the project jobs rest on.
    public class ModelRuleTests
    {
        private static Project TwoAxes(string firstUnit, string secondUnit)
        {
            Project project = new Project("Rig");
            project.Axes.Add(new Axis("Head", project.AxisProperties));
            project.Axes.Add(new Axis("Jaw", project.AxisProperties));
            project.Axes[0].AxisProperties.UnitName = firstUnit;
            project.Axes[1].AxisProperties.UnitName = secondUnit;
            return project;
        }

        [Fact]
        public void ANewShowHasAnEmptyProfileForEachAxis()
        {
            Project project = TwoAxes("deg", "deg");
            Show show = new Show(project, "Show 1");
            Assert.Equal(project.Axes.Select(a => a.Id), show.Profiles.Select(p => p.AxisId));
            Assert.All(show.Profiles, p => Assert.Same(show, p.AssociatedShow));
            Assert.All(show.Profiles, p => Assert.False(p.HasData()));
            Assert.Equal("Jaw", show.Profiles[1].Name);
            // Creating a show does not add it to the project.
            Assert.Empty(project.Shows);
            Assert.Equal(0, show.MaxX);

            show.Profiles[1].RecordedSample.Interval = 100;
            show.Profiles[1].RecordedSample.YValues = new[] { 0d, 10, 20 }.ToList();
            double start;
            // Three samples 100 ms apart end at 200 ms, so MaxX is 0.2.
            Assert.Equal(0.2, show.MaxX, 9);
            // Position 100 lies at the second sample, whose value is 10. Position 250 lies past
            // the last sample at 200, and Head's empty profile fails at any position.
            Assert.True(show.Profiles[1].TryRunToPosition(100, out start));
            Assert.Equal(10, start, 9);
            Assert.False(show.Profiles[1].TryRunToPosition(250, out start));
            Assert.False(show.Profiles[0].TryRunToPosition(0, out start));
        }

        [Fact]
        public void AnAxisGroupSaysWhatItLacks()
        {
            // deg and DEG with a trailing space count as the same unit, so SameScale holds; deg
            // and mm do not match.
            Project project = TwoAxes("deg", "DEG ");
            AxisGroup group = AxisGroup.CreateDefault(project, "Path 1");
            project.AxisGroups.Add(group);
            Assert.Equal(AxisGroupState.Ready, group.State);
            Assert.True(group.SameScale);
            Assert.False(group.Is3D);

            group.YAxisId = group.XAxisId;
            Assert.Equal(AxisGroupState.AxisUsedTwice, group.State);
            // X and Y both held Head, so forgetting Head clears both. Setting X to Jaw therefore
            // still leaves NeedsY.
            Assert.True(group.Forget(project.Axes[0].Id));
            Assert.Equal(AxisGroupState.NeedsX, group.State);
            group.XAxisId = project.Axes[1].Id;
            Assert.Equal(AxisGroupState.NeedsY, group.State);
            group.YAxisId = project.Axes[0].Id;
            group.ZAxisId = project.Axes[1].Id;
            Assert.True(group.Is3D);
            // Z repeats Jaw, which X already holds.
            Assert.Equal(AxisGroupState.AxisUsedTwice, group.State);

            project.Axes.RemoveAt(0);
            // With Head removed, pruning forgets it in the group and returns true. Y, which held
            // Head, is empty again.
            Assert.True(project.PruneAxisGroups());
            Assert.Equal(AxisGroupState.NeedsY, group.State);
            Assert.False(AxisGroup.UnitsMatch(TwoAxes("deg", "mm").Axes));
        }

        [Fact]
        public void MementosCompareTheSavedStateOnly()
        {
            Project project = TwoAxes("deg", "deg");
            project.Shows.Add(new Show(project, "Show 1"));
            ProjectMemento before = project.CreateMemento();
            Assert.Equal(before, project.CreateMemento());
            Assert.NotSame(before, project.CreateMemento());

            // The rig view and an axis's target position are not saved, so changing them leaves
            // the memento equal.
            project.ModelRig.View = new RigView(1, 0, 0, 10, 20, 30, 5, 0, 0, 0);
            project.Axes[0].TargetPosition = 12;
            Assert.Equal(before, project.CreateMemento());

            // A profile's ShowSpline and the project's MaxSpeed are saved, so each change shows in
            // the memento.
            project.Shows[0].Profiles[0].ShowSpline = false;
            Assert.NotEqual(before, project.CreateMemento());
            project.Shows[0].Profiles[0].ShowSpline = true;
            project.AxisProperties.MaxSpeed = 50;
            Assert.NotEqual(before, project.CreateMemento());
        }
    }
}
