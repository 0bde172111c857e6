using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Media3D;
using CyreNia.Generate.ModelBuilder;
using CyreNia.Model;

namespace CyreNia.ViewModel
{
    /// <summary>What holds a point of a cable: the part, and the body of it the point is on, Guid.Empty for
    /// the bare ground. Not held when there is no part.</summary>
    internal struct CableHold
    {
        public CableHold(string part, Guid body)
        {
            Part = part;
            Body = body;
        }

        public static CableHold None
        {
            get { return new CableHold(null, Guid.Empty); }
        }

        public string Part { get; private set; }

        public Guid Body { get; private set; }

        public bool Held
        {
            get { return Part != null; }
        }
    }

    /// <summary>One point the maker chose: where it is, and the part it was taken on, if any.</summary>
    internal sealed class CablePoint
    {
        public CablePoint(RigCableAnchor anchor, string part)
        {
            Anchor = anchor;
            Part = part;
        }

        public RigCableAnchor Anchor { get; private set; }

        public string Part { get; private set; }
    }

    /// <summary>Takes a cable's points from a path: the path is resampled evenly, each sample asked what holds
    /// it, and a point kept at both ends, at the middle of a closed path and at the middle of every held run.
    /// Then the sample lying farthest from the smoothed cable through the kept points is added, over and over,
    /// until every sample is within a tolerance of that cable or the most points have been kept. Each point
    /// rides the body of the nearest hold.</summary>
    internal static class CableMaker
    {
        internal const int MaxSamples = 2000;

        internal const int MaxPoints = 200;

        /// <summary>How far the cable may stray from the path: 5% of the radius, floored for a thin tube.</summary>
        internal static double ToleranceFor(double radius)
        {
            return Math.Max(0.2, 0.05 * radius);
        }

        /// <summary>The reach around a cable of the given radius: four radii, floored for a thin tube.</summary>
        internal static double ReachFor(double radius)
        {
            return Math.Max(3, 4 * radius);
        }

        /// <summary>How far apart the path is sampled: half the radius, floored for a thin tube.</summary>
        internal static double StepFor(double radius)
        {
            return Math.Max(0.5, radius / 2);
        }

        /// <summary>The points of a cable along a path, each on the body that holds it, or on none; the
        /// deviation of the cable they make is given back.</summary>
        internal static IList<CablePoint> Make(
            IList<Point3D> path,
            double radius,
            Func<Point3D, CableHold> holdAt,
            out double deviation)
        {
            // Set before the early return, so the caller gets a zero deviation when no cable can
            // be made.
            deviation = 0;
            IList<Point3D> dense = Resample(path, StepFor(radius));
            // An empty path, or one whose points all repeat, gives fewer than two samples and so
            // no points at all.
            if (dense.Count < 2)
            {
                return new List<CablePoint>();
            }
            List<CableHold> holds = dense.Select(holdAt).ToList();

            // Filled spreads holds only to choose a body. The part a point reports stays its own
            // sample's, so an unheld point has no part but still rides the nearest held body.
            IList<CableHold> filled = Filled(holds);
            int total = dense.Count;
            bool[] hold = new bool[total];
            hold[0] = true;
            hold[total - 1] = true;
            // When the ends meet, the two end points alone would give a zero-length cable, so the
            // middle sample is kept as well.
            if ((dense[0] - dense[total - 1]).Length < 1e-6)
            {
                hold[total / 2] = true;
            }
            // Walks runs of samples with the same part. Only a held run gets its middle point
            // kept; an unheld run gets none.
            for (int index = 0; index < total; )
            {
                int end = index;
                // Same compares only the part, so samples on different bodies under one part name
                // form one run.
                while (end + 1 < total && Same(holds[end + 1], holds[index]))
                {
                    end++;
                }
                if (holds[index].Held)
                {
                    hold[(index + end) / 2] = true;
                }
                index = end + 1;
            }

            IList<int> kept = Thin(dense, hold, ToleranceFor(radius), MaxPoints, out deviation);
            // The body comes from the filled holds and the part from the sample's own hold.
            return kept.Select(i => new CablePoint(
                new RigCableAnchor(filled[i].Body, dense[i].X, dense[i].Y, dense[i].Z), holds[i].Part)).ToList();
        }

        /// <summary>The path resampled at even spacing of at most the step (and at most MaxSamples points),
        /// after repeated points are dropped; its first and last points are kept as they are.</summary>
        internal static IList<Point3D> Resample(IList<Point3D> path, double step)
        {
            List<Point3D> points = new List<Point3D>();
            foreach (Point3D point in path)
            {
                // Only a point repeating the one before it is dropped; a point that returns to an
                // earlier place is kept.
                if (points.Count == 0 || (point - points[points.Count - 1]).Length > 1e-9)
                {
                    points.Add(point);
                }
            }
            if (points.Count < 2)
            {
                return points;
            }
            double[] at = new double[points.Count];
            for (int index = 1; index < points.Count; index++)
            {
                at[index] = at[index - 1] + (points[index] - points[index - 1]).Length;
            }
            double total = at[points.Count - 1];
            // This is the count of even intervals: the length over the step, rounded up and held
            // between 1 and MaxSamples - 1. The step is floored so a zero step can't divide by
            // zero. For example, a length of 10 at step 0.5 gives 20 intervals and 21 samples.
            int every = (int)Math.Max(1, Math.Min(MaxSamples - 1, Math.Ceiling(total / Math.Max(step, 1e-6))));

            List<Point3D> far = new List<Point3D>(every + 1) { points[0] };
            int run = 0;
            // Only interior samples are made here, so the first and last points stay exact.
            for (int index = 1; index < every; index++)
            {
                double distance = total * index / every;
                // Distances only grow, so run only moves forward. Stopping at Count - 2 keeps run
                // + 1 in range.
                while (run + 2 < points.Count && at[run + 1] < distance)
                {
                    run++;
                }
                double span = at[run + 1] - at[run];
                // Guards a zero-length span so the division can't make NaN.
                double along = span < 1e-12 ? 0 : (distance - at[run]) / span;
                far.Add(points[run] + (points[run + 1] - points[run]) * along);
            }
            far.Add(points[points.Count - 1]);
            return far;
        }

        /// <summary>The chosen points, as indices into the samples: starting from those marked to keep, the
        /// sample farthest off the cable is added each round, until every sample is within tolerance, none is
        /// off at all, or the most points have been kept.</summary>
        internal static List<int> Thin(IList<Point3D> dense, IList<bool> keep, double tolerance, int max, out double deviation)
        {
            // Range yields ascending indices, and BinarySearch below relies on that order.
            List<int> kept = Enumerable.Range(0, dense.Count).Where(i => keep[i]).ToList();
            while (true)
            {
                int worst;
                deviation = Worst(dense, kept, out worst);
                // A negative worst means no sample is off the cable, and inserting it would add
                // index -1. If more than max points are marked at the start, none are added.
                if (deviation <= tolerance || worst < 0 || kept.Count >= max)
                {
                    break;
                }
                // Only samples strictly between kept points are measured, so worst is never
                // already kept. The search is always negative, and its complement is the place
                // that keeps the order.
                int position = kept.BinarySearch(worst);
                kept.Insert(~position, worst);
            }
            return kept;
        }

        /// <summary>The largest distance of a sample between the kept points from the smoothed cable through
        /// them, and that sample's index; -1 when no sample lies off the cable at all.</summary>
        internal static double Worst(IList<Point3D> dense, IList<int> kept, out int worst)
        {
            worst = -1;
            double deviation = 0;
            IList<Point3D> cable = ModelSceneChart.SmoothCable(kept.Select(i => dense[i]).ToList());
            const int PerSegment = 8;
            // When the smoothed cable has the expected count, each sample is measured only against
            // its own gap's pieces; otherwise it is measured against the whole cable. The expected
            // count is 8 pieces per gap between kept points, or just the two points when two are
            // kept.
            bool exact = kept.Count == 2
                ? cable.Count == 2
                : cable.Count == (kept.Count - 1) * PerSegment + 1;

            for (int segment = 0; segment + 1 < kept.Count; segment++)
            {
                for (int index = kept[segment] + 1; index < kept[segment + 1]; index++)
                {
                    double distance;
                    if (!exact)
                    {
                        distance = TubePath.DistanceTo(cable, dense[index]);
                    }
                    else if (kept.Count == 2)
                    {
                        distance = TubePath.SegmentDistance(dense[index], cable[0], cable[1]);
                    }
                    else
                    {
                        distance = double.MaxValue;
                        // The gap between kept[segment] and kept[segment + 1] maps to pieces
                        // segment*8 to segment*8+8. For example, segment 2 uses cable points 16 to
                        // 24.
                        for (int step = segment * PerSegment; step < (segment + 1) * PerSegment; step++)
                        {
                            distance = Math.Min(distance, TubePath.SegmentDistance(dense[index], cable[step], cable[step + 1]));
                        }
                    }
                    // The test is strictly greater, so the earliest sample wins a tie, and a
                    // sample lying on the cable never becomes worst.
                    if (distance > deviation)
                    {
                        deviation = distance;
                        worst = index;
                    }
                }
            }
            return deviation;
        }

        /// <summary>Where each point is held, spreading each hold over the unheld points around it: between
        /// two holds, to the nearer (the earlier on a tie), and past the ends to the only one there.</summary>
        private static IList<CableHold> Filled(IList<CableHold> holds)
        {
            int total = holds.Count;
            CableHold[] result = new CableHold[total];
            // For each index, the nearest held index at or before it, and at or after it; -1 when
            // there is none.
            int[] before = new int[total];
            int[] after = new int[total];
            int met = -1;
            for (int i = 0; i < total; i++)
            {
                if (holds[i].Held)
                {
                    met = i;
                }
                before[i] = met;
            }
            met = -1;
            for (int i = total - 1; i >= 0; i--)
            {
                if (holds[i].Held)
                {
                    met = i;
                }
                after[i] = met;
            }
            for (int i = 0; i < total; i++)
            {
                if (holds[i].Held)
                {
                    result[i] = holds[i];
                }
                else if (before[i] < 0 && after[i] < 0)
                {
                    result[i] = CableHold.None;
                }
                else if (before[i] < 0)
                {
                    result[i] = holds[after[i]];
                }
                else if (after[i] < 0)
                {
                    result[i] = holds[before[i]];
                }
                else
                {
                    // On a tie the earlier hold wins. For example, with holds at 2 and 6, sample 4
                    // is 2 from each and takes the hold at 2.
                    result[i] = i - before[i] <= after[i] - i ? holds[before[i]] : holds[after[i]];
                }
            }
            return result;
        }

        private static bool Same(CableHold a, CableHold b)
        {
            return a.Part == b.Part;
        }
    }
}
