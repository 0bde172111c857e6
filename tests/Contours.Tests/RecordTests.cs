using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CyreNia.Model;
using CyreNia.ViewModel;
using Xunit;

namespace CyreNia.Tests
{
    // What recording, the point editor and the test page decide: what a lost motor does to a take, the
    // point editor's smoothing, paste and invert, and whether a test run's axes may start.
    public class RecordTests
    {
        /// <summary>
        /// The take is built at interval 100, so point i has X = 100·i. Nothing is selected.
        /// </summary>
        private static RecordedSelectedObservableCollection Points(params double[] take)
        {
            RecordedSample sample = new RecordedSample();
            sample.Interval = 100;
            sample.YValues = take.ToList();
            RecordedSelectedObservableCollection points = new RecordedSelectedObservableCollection();
            points.AddRecordedSample(sample, false);
            return points;
        }

        private static void Select(RecordedSelectedObservableCollection points, params int[] indices)
        {
            foreach (int i in indices)
                points[i].IsSelected = true;
        }

        [Fact]
        public void AMotorLostEndsATakeOnlyWhereItTookPartAndItsAxisIsLeftOut()
        {
            // Playing or paused, a ticked axis's loss ends the take; one not ticked, or a take not going, goes on.
            Assert.True(RecordMotorLostRule.EndsTake(true, false, true));
            Assert.True(RecordMotorLostRule.EndsTake(false, true, true));
            Assert.False(RecordMotorLostRule.EndsTake(true, false, false));
            Assert.False(RecordMotorLostRule.EndsTake(false, false, true));

            // Kept: ticked, in the take, still connected, not cut off.
            Assert.True(RecordMotorLostRule.SavesTake(true, true, true, false));
            Assert.False(RecordMotorLostRule.SavesTake(true, true, true, true));
            Assert.False(RecordMotorLostRule.SavesTake(true, false, true, false));
            Assert.False(RecordMotorLostRule.SavesTake(true, true, false, false));
            Assert.False(RecordMotorLostRule.SavesTake(false, true, true, false));
        }

        [Fact]
        public void SmoothingPreviewsOnTheSelectedRunAndIsKeptOnlyWhenApplied()
        {
            RecordedSelectedObservableCollection points = Points(0, 0, 10, 0, 0);
            Select(points, 1, 2, 3);

            // A full pass: the middle point takes the average of its neighbours; the run's ends stay.
            points.FilterGain = 1;
            // At full gain the middle point becomes (0 + 10 + 0) / 3 = 10/3, and points 1 and 3
            // stay as the run's ends. Close is needed because 10/3 is not exact.
            Assert.Equal(new[] { 0d, 0, 10 / 3d, 0, 0 }, points.Select(p => p.Y), new Close());
            // Back to nought is Cancel: the take as it was.
            points.FilterGain = 0;
            Assert.Equal(new[] { 0d, 0, 10, 0, 0 }, points.Select(p => p.Y));

            // Half a pass, applied: it stays once the gain goes back to nought.
            points.FilterGain = 0.5;
            // Half gain moves 10 halfway towards 10/3: (10 + 10/3) / 2 = 20/3.
            points.ApplyGain();
            points.FilterGain = 0;
            Assert.Equal(new[] { 0d, 0, 20 / 3d, 0, 0 }, points.Select(p => p.Y), new Close());

            // Fewer than three points in a row smooth nothing.
            RecordedSelectedObservableCollection two = Points(0, 10, 0);
            Select(two, 0, 2);
            // Points 0 and 2 are two runs of one point, not a run of three. The gain is forced
            // back to 0.
            two.FilterGain = 1;
            Assert.Equal(0, two.FilterGain);
            Assert.Equal(new[] { 0d, 10, 0 }, two.Select(p => p.Y));
        }

        [Fact]
        public void PastedValuesGoInBeforeTheSelectionAndABadPasteIsRefused()
        {
            RecordedSelectedObservableCollection points = Points(1, 2, 3);
            Select(points, 1);
            // The text goes in before index 1, and the trailing line break adds no value. X is
            // renumbered at 100 a point, and only the pasted points end up selected.
            points.PasteText("7\r\n8\r\n");
            Assert.Equal(new[] { 1d, 7, 8, 2, 3 }, points.Select(p => p.Y));
            Assert.Equal(new[] { 0d, 100, 200, 300, 400 }, points.Select(p => p.X));
            Assert.Equal(new[] { 1, 2 }, Enumerable.Range(0, 5).Where(i => points[i].IsSelected));

            // One line that is no number and none of the text is taken.
            List<double> values;
            // Parsing is all or nothing: the bad line fails the whole text.
            Assert.False(RecordedSelectedObservableCollection.TryParsePastedValues("7\r\nseven", CultureInfo.InvariantCulture, out values));
            Assert.True(RecordedSelectedObservableCollection.TryParsePastedValues("7.5\r\n-1", CultureInfo.InvariantCulture, out values));
            Assert.Equal(new[] { 7.5, -1 }, values);
        }

        [Fact]
        public void InvertFlipsTheSelectionOrTheWholeTakeAndIsKeptOnlyWhenApplied()
        {
            RecordedSelectedObservableCollection points = Points(1, 2, 3, 4);
            Select(points, 1, 2);
            points.Inverted = true;
            // Only the selected points are negated while Inverted is true. Setting it false
            // restores them.
            Assert.Equal(new[] { 1d, -2, -3, 4 }, points.Select(p => p.Y));
            points.Inverted = false;
            Assert.Equal(new[] { 1d, 2, 3, 4 }, points.Select(p => p.Y));

            points.Inverted = true;
            // InvertApply keeps the flipped values and resets Inverted, so a later false does not
            // flip them back.
            points.InvertApply();
            Assert.False(points.Inverted);
            Assert.Equal(new[] { 1d, -2, -3, 4 }, points.Select(p => p.Y));

            // With nothing selected the whole take turns over.
            points.ClearSelection();
            points.Inverted = true;
            Assert.Equal(new[] { -1d, 2, 3, -4 }, points.Select(p => p.Y));
        }

        [Fact]
        public void ATestRunStartsOnlyWithItsAxesEnabledAndAtTheirStart()
        {
            // A status of -1 counts as not enabled, the same as disabled.
            const int moving = 0, inPosition = 8, disabled = 16;
            // 100 pulses a unit: the margin near the start is one unit.
            Assert.Equal(StartBlock.None, StartReadiness.Check(false, -1, 5, 0, 2, 100, false));
            Assert.Equal(StartBlock.NotEnabled, StartReadiness.Check(true, disabled, 0, 0, 2, 100, false));
            Assert.Equal(StartBlock.NotEnabled, StartReadiness.Check(true, -1, 0, 0, 2, 100, false));
            // While moving, 1.004 against a start of 1 counts as at the start. 1.5 needs the
            // in-position status or the last flag.
            Assert.Equal(StartBlock.None, StartReadiness.Check(true, moving, 1.004, 1, 2, 100, false));
            Assert.Equal(StartBlock.None, StartReadiness.Check(true, inPosition, 1.5, 1, 2, 100, false));
            Assert.Equal(StartBlock.NotAtStart, StartReadiness.Check(true, moving, 1.5, 1, 2, 100, false));
            Assert.Equal(StartBlock.None, StartReadiness.Check(true, moving, 1.5, 1, 2, 100, true));
            // Even with the last flag and in position, 3 against a start of 1 is refused.
            Assert.Equal(StartBlock.NotAtStart, StartReadiness.Check(true, inPosition, 3, 1, 2, 100, true));

            // Arrived once in position near the start, and still so while it settles there.
            Assert.False(StartReadiness.Arrived(false, moving, 1.5, 1, 100));
            Assert.True(StartReadiness.Arrived(false, inPosition, 1.5, 1, 100));
            Assert.True(StartReadiness.Arrived(true, moving, 1.5, 1, 100));
            Assert.False(StartReadiness.Arrived(true, moving, 3, 1, 100));

            // Describe returns null when no axis is blocked. Otherwise its text names every
            // blocked axis.
            Assert.Null(StartReadiness.Describe(new[] { new KeyValuePair<string, StartBlock>("Pan", StartBlock.None) }));
            string waits = StartReadiness.Describe(new[]
            {
                new KeyValuePair<string, StartBlock>("Pan", StartBlock.NotEnabled),
                new KeyValuePair<string, StartBlock>("Tilt", StartBlock.NotAtStart)
            });
            Assert.Contains("Pan", waits);
            Assert.Contains("Tilt", waits);
        }

        [Fact]
        public void ALoopedRunWaitsForItsAxesUntilTwiceTheLongestMoveAndAMargin()
        {
            // Twice the longest move and ten seconds, fifteen at least.
            Assert.Equal(TimeSpan.FromSeconds(15), LoopStartWait.TimeoutFor(new[] { TimeSpan.FromSeconds(1) }));
            Assert.Equal(TimeSpan.FromSeconds(30), LoopStartWait.TimeoutFor(new[] { TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(10) }));
            // With no moves at all, the floor applies.
            Assert.Equal(TimeSpan.FromSeconds(15), LoopStartWait.TimeoutFor(null));

            // A trapezoid at 1000 pulses/s and 1000 pulses/s²: 3000 pulses take 3 + 1 s; 250 pulses, a triangle, 1 s.
            Assert.Equal(4, LoopStartWait.MoveTimeAt(3000, 1000, 1000).TotalSeconds, 9);
            Assert.Equal(1, LoopStartWait.MoveTimeAt(250, 1000, 1000).TotalSeconds, 9);
            Assert.Equal(TimeSpan.Zero, LoopStartWait.MoveTimeAt(0, 1000, 1000));

            DateTime start = new DateTime(2026, 1, 1);
            LoopStartWait wait = new LoopStartWait(start, TimeSpan.FromSeconds(15));
            // The result is Wait until the third argument is true, and GiveUp from exactly the
            // timeout on. A false second argument abandons even when the third is true.
            Assert.Equal(LoopWaitStep.Wait, wait.Next(start.AddSeconds(14), true, false));
            Assert.Equal(LoopWaitStep.Start, wait.Next(start.AddSeconds(14), true, true));
            Assert.Equal(LoopWaitStep.GiveUp, wait.Next(start.AddSeconds(15), true, false));
            Assert.Equal(LoopWaitStep.Abandon, wait.Next(start.AddSeconds(1), false, true));
        }

        /// <summary>
        /// GetHashCode is constant because values within 1e-9 count as equal, and equal values must
        /// share a hash.
        /// </summary>
        private sealed class Close : IEqualityComparer<double>
        {
            public bool Equals(double x, double y)
            {
                return Math.Abs(x - y) < 1e-9;
            }

            public int GetHashCode(double obj)
            {
                return 0;
            }
        }
    }
}
