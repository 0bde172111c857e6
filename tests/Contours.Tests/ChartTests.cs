using System;
using System.Collections.Generic;
using System.Linq;
using CyreNia.Model;
using CyreNia.ViewModel;
using Xunit;

namespace CyreNia.Tests
{
    // What the Create page's charts rest on: the path of an axis group built from the takes, the ranges and
    // reloads the time chart decides, the take's points as the points grid and the chart edit them, and the
    // live positions the path follows.
    public class ChartTests
    {
        // Two axes; a show in which X goes 0, 10, 0 every 100 ms and Y goes 0, 4 every 200 ms.
        private static Show TwoTakes(out Project project, out AxisGroup group)
        {
            project = new Project("Rig");
            project.Axes.Add(new Axis("X", project.AxisProperties));
            project.Axes.Add(new Axis("Y", project.AxisProperties));
            Show show = new Show(project, "Show 1");
            project.Shows.Add(show);
            // Below, Profiles[0] is read as X's take and Profiles[1] as Y's. X's three samples 100
            // ms apart and Y's two samples 200 ms apart both end at 200 ms.
            Take(show.Profiles[0], 100, 0, 10, 0);
            Take(show.Profiles[1], 200, 0, 4);
            group = AxisGroup.CreateDefault(project, "Group 1");
            project.AxisGroups.Add(group);
            return show;
        }

        private static void Take(Profile profile, double intervalMs, params double[] positions)
        {
            profile.RecordedSample.Interval = intervalMs;
            profile.RecordedSample.YValues = positions.ToList();
        }

        [Fact]
        public void ThePathOfTwoAxesGoesThroughTheirTakes()
        {
            Project project;
            AxisGroup group;
            Show show = TwoTakes(out project, out group);

            PathSnapshot snapshot = PathBuilder.Capture(group, show);
            Assert.True(snapshot.AnyTake);
            Assert.Equal(project.Axes.Select(a => a.Id), snapshot.AxisIds);
            Assert.Equal(show.Profiles.Select(p => p.Id), snapshot.ProfileIds);

            PathData path = PathBuilder.Build(snapshot, 5000);
            Assert.False(path.Is3D);
            // Both takes end at 200 ms and the cap is 5000, so there is a point per millisecond:
            // 201, with both ends included.
            Assert.Equal(200, path.DurationMs);
            Assert.Equal(201, path.Count);
            // Through every marker of each take, whatever its interval.
            Assert.Equal(0, path.At(0).X, 9);
            Assert.Equal(0, path.At(0).Y, 9);
            Assert.Equal(10, path.At(100).X, 9);
            // Y has only two samples. Mirrored to -4 before and 8 after, its curve stays straight,
            // giving 2 at 100 ms and 1 at 50.
            Assert.Equal(2, path.At(100).Y, 9);
            Assert.Equal(0, path.At(200).X, 9);
            Assert.Equal(4, path.At(200).Y, 9);
            // Between them on the Catmull-Rom curve the motor runs: -10 mirrored before the start,
            // 0.5 * (20 * 0.5 + 20 * 0.25 - 20 * 0.125) = 6.25 half way to the top.
            Assert.Equal(6.25, path.At(50).X, 9);
            Assert.Equal(1, path.At(50).Y, 9);

            // A take being edited takes the place of its profile's; the capture itself is left as it was.
            PathSnapshot edited = PathBuilder.WithEdit(snapshot, show.Profiles[0].Id, new[] { 0d, 30, 0 }, 100);
            Assert.Equal(30, PathBuilder.Build(edited, 5000).At(100).X, 9);
            Assert.Equal(10, PathBuilder.Build(snapshot, 5000).At(100).X, 9);
            // An edit for a profile the capture does not hold returns the very same snapshot.
            Assert.Same(snapshot, PathBuilder.WithEdit(snapshot, Guid.NewGuid(), new[] { 1d }, 100));

            // At most so many points: stepped in whole strides, the ends kept.
            Assert.Equal(new[] { 0, 50, 100, 150, 200 }, PathBuilder.Build(snapshot, 6).TimeMs);
        }

        [Fact]
        public void AnAxisWithoutATakeStaysAtNoughtAndAGroupWithNoneHasNoPath()
        {
            Project project;
            AxisGroup group;
            Show show = TwoTakes(out project, out group);

            // Clearing Y's take leaves X's curve as it was, and Y then reads 0 at every point.
            show.Profiles[1].RecordedSample.Clear();
            PathData path = PathBuilder.Build(PathBuilder.Capture(group, show), 5000);
            Assert.Equal(10, path.At(100).X, 9);
            Assert.All(path.Y, y => Assert.Equal(0, y));

            show.Profiles[0].RecordedSample.Clear();
            PathSnapshot none = PathBuilder.Capture(group, show);
            Assert.False(none.AnyTake);
            // With no take at all, Build gives null. Capture gives null when there is no show.
            Assert.Null(PathBuilder.Build(none, 5000));
            Assert.Null(PathBuilder.Capture(group, null));

            // An empty take has no track. A single sample holds at every time, here 500 ms after
            // it. At 1 ms apart, the track passes through each sample at its own millisecond.
            Assert.Null(PathBuilder.TrackOf(new double[0], 100));
            Assert.Equal(7, PathBuilder.TrackOf(new[] { 7d }, 100).ValueAt(500));
            Assert.Equal(new[] { 1d, 5, 2 }, Enumerable.Range(0, 3).Select(PathBuilder.TrackOf(new[] { 1d, 5, 2 }, 1).ValueAt));
        }

        [Fact]
        public void TheTimeChartsRangesFitWhatItHolds()
        {
            double from, to;

            // Defaults: the take's own, else the settings', else -1 to 1.
            ChartRanges.Default(2, 8, 0, 100, out from, out to);
            Assert.Equal(new[] { 2d, 8 }, new[] { from, to });
            ChartRanges.Default(0, 0, 0, 100, out from, out to);
            Assert.Equal(new[] { 0d, 100 }, new[] { from, to });
            ChartRanges.Default(0, 0, 5, 5, out from, out to);
            Assert.Equal(new[] { -1d, 1 }, new[] { from, to });

            // A range that moves is kept; an empty or flat one inside the default gets the default; a flat
            // one outside it gets the default's width around its value.
            ChartRanges.For(10, 3, 7, 0, 100, out from, out to);
            Assert.Equal(new[] { 3d, 7 }, new[] { from, to });
            // A first argument of 0 is the empty case.
            ChartRanges.For(0, 3, 7, 0, 100, out from, out to);
            Assert.Equal(new[] { 0d, 100 }, new[] { from, to });
            ChartRanges.For(10, 50, 50, 0, 100, out from, out to);
            Assert.Equal(new[] { 0d, 100 }, new[] { from, to });
            // A flat 500 lies outside 0 to 100, so it gets the default's width of 100 centred on
            // it: 450 to 550.
            ChartRanges.For(10, 500, 500, 0, 100, out from, out to);
            Assert.Equal(new[] { 450d, 550 }, new[] { from, to });

            // One scale for the series of a unit; a unit alone keeps its own.
            IList<string> units = new[] { "deg", "DEG ", "mm" };
            double[] froms = { 0, 0, 0 }, tos = { 1, 1, 1 };
            // "deg" and "DEG " match regardless of case and trailing space, and both get the
            // union, -5 to 20. "mm" stands alone, so it keeps the 0 to 1 it came in with, not its
            // own 3 to 9.
            ChartRanges.Share(units, froms, tos, new[] { -5d, 0, 3 }, new[] { 5d, 20, 9 });
            Assert.Equal(new[] { -5d, -5, 0 }, froms);
            Assert.Equal(new[] { 20d, 20, 1 }, tos);

            // Kept apart, a series that does not move takes the range of its unit's moving one, widened to it.
            froms = new double[] { 0, 0, 0 };
            tos = new double[] { 1, 1, 1 };
            // The still deg series, at 30, takes the moving deg series' -5 to 5 widened to reach
            // 30, giving -5 to 30. The moving series and the lone mm series keep what they came in
            // with.
            ChartRanges.Still(units, froms, tos, new[] { -5d, 30, 3 }, new[] { 5d, 30, 9 });
            Assert.Equal(new[] { 0d, -5, 0 }, froms);
            Assert.Equal(new[] { 1d, 30, 1 }, tos);

            // The time axis never starts below nought.
            double min = -2, max = 3;
            // This returns true because it shifted: -2 to 3 moves up by 2 to 0 to 5, keeping its
            // width of 5.
            Assert.True(TimeFromZero.Shift(ref min, ref max));
            Assert.Equal(new[] { 0d, 5 }, new[] { min, max });
        }

        [Fact]
        public void TheRecordingsTimeAxisFollowsItsMode()
        {
            double from, to;

            // The whole take and a little more.
            Assert.True(RecordTimeView.For(FitTypes.Fit, 20, 10, 0, false, out from, out to));
            Assert.Equal(0, from);
            Assert.Equal(22, to, 9);
            Assert.True(RecordTimeView.For(FitTypes.Fit, 2, 10, 0, false, out from, out to));
            Assert.Equal(new[] { 0d, 10 }, new[] { from, to });

            // The newest samples, a window long.
            Assert.True(RecordTimeView.For(FitTypes.Scroll, 20, 10, 0, false, out from, out to));
            Assert.Equal(11, from, 9);
            Assert.Equal(21, to, 9);

            // The saved length from nought, set only on a reset and once the length is known.
            Assert.False(RecordTimeView.For(FitTypes.Fixed, 20, 10, 30, false, out from, out to));
            Assert.False(RecordTimeView.For(FitTypes.Fixed, 20, 10, 0, true, out from, out to));
            Assert.True(RecordTimeView.For(FitTypes.Fixed, 20, 10, 30, true, out from, out to));
            Assert.Equal(new[] { 0d, 30 }, new[] { from, to });
        }

        [Fact]
        public void TheChartReloadsOnlyWhatAChangeReaches()
        {
            Guid one = Guid.NewGuid(), two = Guid.NewGuid();
            Guid[] show = { one, two };

            // Only the false, true pair reloads anything. A profile of the show reloads just that
            // profile; one outside the show, or none, reloads the whole show.
            Assert.Equal(ChartReload.Nothing, ChartReloadRule.Decide(true, true, one, show));
            Assert.Equal(ChartReload.Nothing, ChartReloadRule.Decide(false, false, one, show));
            Assert.Equal(ChartReload.SingleProfile, ChartReloadRule.Decide(false, true, one, show));
            Assert.Equal(ChartReload.Show, ChartReloadRule.Decide(false, true, Guid.NewGuid(), show));
            Assert.Equal(ChartReload.Show, ChartReloadRule.Decide(false, true, null, show));
        }

        [Fact]
        public void TheTakesPointsAreEditedInPlace()
        {
            RecordedSample take = new RecordedSample();
            take.Interval = 100;
            take.YValues = new[] { 0d, 1, 2, 3 }.ToList();
            RecordedSelectedObservableCollection points = new RecordedSelectedObservableCollection();
            // Each point's time is its index times the interval: 0, 100, 200, 300 at 100 ms.
            points.AddRecordedSample(take, false);
            Assert.Equal(100, points.Interval);
            Assert.Equal(new[] { 0d, 100, 200, 300 }, points.Select(p => p.X));

            IReadOnlyList<int> moved = null;
            int typed = -1;
            points.PointValuesChanged += (s, e) => moved = e.Indices;
            points.PointValueChanged += (s, e) => typed = e.Index;

            // A value typed into one point is reported for it.
            points[0].Y = 9;
            Assert.Equal(0, typed);

            // Dragging a point of a selection moves the whole selection, as one change.
            points[1].IsSelected = true;
            points[2].IsSelected = true;
            Assert.Equal(2, points.SelectedPointCount);
            // An offset of 5 taken from point 1 moves both selected points, 1 to 6 and 2 to 7. One
            // PointValuesChanged names indices 1 and 2.
            Assert.True(points.OffsetSelection(points[1], 5));
            Assert.Equal(new[] { 9d, 6, 7, 3 }, points.Select(p => p.Y));
            Assert.Equal(new[] { 1, 2 }, moved);

            // Insert copies each selected point after it; Delete takes the selection out; the times follow.
            points.Insert();
            Assert.Equal(new[] { 9d, 6, 6, 7, 7, 3 }, points.Select(p => p.Y));
            points.Delete();
            Assert.Equal(new[] { 9d, 6, 7, 3 }, points.Select(p => p.Y));
            Assert.Equal(new[] { 0d, 100, 200, 300 }, points.Select(p => p.X));

            // With nothing selected a shift moves the whole take; a new interval re-times the points.
            points.ClearSelection();
            // Add(1) with no selection raises every point by 1, so 9, 6, 7, 3 become 10, 7, 8, 4.
            points.Add(1);
            Assert.Equal(new[] { 10d, 7, 8, 4 }, points.Select(p => p.Y));
            // A new interval changes only the times, now 50 ms apart; the values stay.
            points.Interval = 50;
            Assert.Equal(new[] { 0d, 50, 100, 150 }, points.Select(p => p.X));
        }

        [Fact]
        public void ThePathFollowsTheLivePositionsOfItsSource()
        {
            // Create's Record mode and Test mode each have a live source. Editing a take has none.
            Assert.Equal(LiveSource.Record, LiveSources.For(Modes.Create, CreateModes.Record));
            Assert.Equal(LiveSource.Test, LiveSources.For(Modes.Test, CreateModes.Normal));
            Assert.Null(LiveSources.For(Modes.Create, CreateModes.Edit));

            LivePathFeed feed = new LivePathFeed();
            Guid profile = Guid.NewGuid();
            int version = feed.Version;
            // Version rises as samples arrive. Samples are kept per source and profile, so Test
            // sees none of Record's.
            feed.Expect(LiveSource.Record, profile, 100);
            feed.Add(LiveSource.Record, profile, 100, 1.5);
            feed.Add(LiveSource.Record, profile, 100, 2.5);
            Assert.True(feed.Version > version);
            Assert.Equal(100, feed.IntervalMs(LiveSource.Record, profile));
            Assert.Equal(new[] { 1.5, 2.5 }, feed.Samples(LiveSource.Record, profile));
            Assert.Empty(feed.Samples(LiveSource.Test, profile));

            // Another interval starts the profile again; clearing a source starts a new generation.
            feed.Add(LiveSource.Record, profile, 50, 4);
            Assert.Equal(new[] { 4d }, feed.Samples(LiveSource.Record, profile));
            int generation = feed.Generation(LiveSource.Record);
            feed.Clear(LiveSource.Record);
            Assert.Equal(generation + 1, feed.Generation(LiveSource.Record));
            // After Clear, the profile's interval reads 0 and it holds no samples.
            Assert.Equal(0, feed.IntervalMs(LiveSource.Record, profile));
            Assert.Empty(feed.Samples(LiveSource.Record, profile));
        }
    }
}
