using System;
using System.Collections.Generic;
using System.Linq;

using CoolMuscle.Communication;
using CyreNia.Model;

namespace CyreNia
{
    /// <summary>
    /// What loading the shows puts in one axis's motor: a spline for each show of the project, in the
    /// project's order (the first is show 1, the number the motor runs it by), each the axis's take in
    /// the motor's pulses at the take's interval; a show without a take for the axis keeps its number
    /// with no points.
    /// </summary>
    public static class MotorLoadPlan
    {
        public static List<MotorLoadSpline> For(Project project, Axis axis)
        {
            var splines = new List<MotorLoadSpline>();
            if (project == null || axis == null)
            {
                return splines;
            }
            double multiple = axis.AxisProperties.PositionMultiple;
            foreach (Show show in project.Shows)
            {
                Profile profile = show.Profiles.FirstOrDefault(p => p.AxisId == axis.Id);
                int intervalMs = profile == null ? 0 : PointTiming.IntervalMs(profile.RecordedSample.Interval);
                if (profile == null || !profile.HasData() || intervalMs <= 0)
                {
                    splines.Add(new MotorLoadSpline(null, 0));
                    continue;
                }
                int[] pulses = profile.RecordedSample.YValues.Select(v => (int)Math.Round(v * multiple)).ToArray();
                splines.Add(new MotorLoadSpline(pulses, intervalMs));
            }
            return splines;
        }

        /// <summary>Whether any of the shows has points.</summary>
        public static bool HasData(List<MotorLoadSpline> splines)
        {
            return splines != null && splines.Any(s => s != null && s.Pulses.Length > 0);
        }
    }
}
