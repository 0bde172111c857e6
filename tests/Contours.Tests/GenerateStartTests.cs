/*
 * Checks ShowsViewModel.ScopeFor, which turns the chosen row of the show tree into the EditScope
 * the AI helper works on. A show's row opens on all of the project's axes. A profile's row opens
 * on its own axis alone, still inside its show. A missing project or a missing selection gives
 * null. Each test builds the same two-axis project through TwoAxesOneShow.
 */
using System;
using System.Linq;
using CyreNia.Generate;
using CyreNia.Model;
using CyreNia.ViewModel;
using Xunit;

namespace CyreNia.Tests
{
    // What the AI helper edits when it is opened from a row of the show tree.
    public class GenerateStartTests
    {
        private static readonly Tuple<double, double> Range = Tuple.Create(-100d, 100d);

        /// <summary>
        /// Only Jaw gets a recorded take: three samples at 100 ms. Head is left as an axis without
        /// a take.
        /// </summary>
        private static Project TwoAxesOneShow(out Show show)
        {
            Project project = new Project("Rig");
            project.Axes.Add(new Axis("Head", project.AxisProperties));
            project.Axes.Add(new Axis("Jaw", project.AxisProperties));
            show = new Show(project, "Show 1");
            project.Shows.Add(show);
            show.Profiles[1].RecordedSample.Interval = 100;
            show.Profiles[1].RecordedSample.YValues = new[] { 0d, 10, 20 }.ToList();
            return project;
        }

        [Fact]
        public void AShowsRowOpensOnTheWholeShow()
        {
            Show show;
            Project project = TwoAxesOneShow(out show);

            EditScope scope = ShowsViewModel.ScopeFor(project, show, Range);

            Assert.Same(show, scope.Show);
            Assert.Null(scope.OnlyProfile);
            Assert.Equal(new[] { "Head", "Jaw" }, scope.Axes.Select(a => a.Name));
            // HasTake follows the recorded samples. Head has none, and Jaw has the three set in
            // TwoAxesOneShow.
            Assert.Equal(new[] { false, true }, scope.Axes.Select(a => a.HasTake));
            Assert.Equal(100, scope.IntervalMs);
        }

        [Fact]
        public void AProfilesRowOpensOnItsAxisAloneInItsShow()
        {
            Show show;
            Project project = TwoAxesOneShow(out show);
            Profile jaw = show.Profiles[1];

            EditScope scope = ShowsViewModel.ScopeFor(project, jaw, Range);

            Assert.Same(show, scope.Show);
            Assert.Same(jaw, scope.OnlyProfile);
            Assert.Equal(new[] { "Jaw" }, scope.Axes.Select(a => a.Name));
            // The one scoped axis carries the recorded Y values just as they were set.
            Assert.Equal(new[] { 0d, 10, 20 }, scope.Axes[0].Take);
        }

        [Fact]
        public void NothingChosenOpensOnNothing()
        {
            Show show;
            Project project = TwoAxesOneShow(out show);

            Assert.Null(ShowsViewModel.ScopeFor(project, null, Range));
            Assert.Null(ShowsViewModel.ScopeFor(null, show, Range));
        }
    }
}
