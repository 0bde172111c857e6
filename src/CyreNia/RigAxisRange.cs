using System;
using System.Collections.Generic;
using System.Linq;
using CyreNia.Model;

namespace CyreNia
{
    /// <summary>
    /// What a rig axis can do, in its own units. That depends on the model, on every joint the axis drives and
    /// on each one's own ratio, so no preset range can say.
    /// </summary>
    public static class RigAxisRange
    {
        /// <summary>
        /// The span every joint driven by the axis can reach at once - null when the spans do not overlap.
        /// <paramref name="limited"/> is false when any joint or mate lacks a stated limit at either end.
        /// </summary>
        public static Tuple<double, double> Of(Guid axisId, IEnumerable<RigJoint> joints,
            IEnumerable<KeyValuePair<IAxisDriven, Mate>> mateDrives, double angleSpan, double lengthSpan,
            out bool limited)
        {
            // reach collects the highest lower bound and floor the lowest upper bound, so together
            // they are the overlap. Spans (-10, 20) and (0, 30) give (0, 20).
            double reach = double.NegativeInfinity;
            double floor = double.PositiveInfinity;
            limited = true;

            foreach (Tuple<double, double, bool> span in Spans(axisId, joints, mateDrives, angleSpan, lengthSpan))
            {
                if (!span.Item3) limited = false;
                reach = Math.Max(reach, span.Item1);
                floor = Math.Min(floor, span.Item2);
            }

            // No spans leaves both infinite. Spans that only touch or miss, or a NaN bound, fail
            // reach < floor. All of these give null.
            if (double.IsInfinity(reach) || double.IsInfinity(floor) || !(reach < floor)) return null;
            return Tuple.Create(reach, floor);
        }

        /// <summary>
        /// The widest span any joint driven by the axis can reach - from the lowest bound of all to the highest.
        /// Null when nothing is driven by the axis or the span is empty.
        /// </summary>
        public static Tuple<double, double> Widest(Guid axisId, IEnumerable<RigJoint> joints,
            IEnumerable<KeyValuePair<IAxisDriven, Mate>> mateDrives, double angleSpan, double lengthSpan)
        {
            double floor = double.PositiveInfinity;
            double reach = double.NegativeInfinity;
            foreach (Tuple<double, double, bool> span in Spans(axisId, joints, mateDrives, angleSpan, lengthSpan))
            {
                // Here floor is the lowest lower bound and reach the highest upper bound, the
                // reverse of Of.
                floor = Math.Min(floor, span.Item1);
                reach = Math.Max(reach, span.Item2);
            }

            if (double.IsInfinity(floor) || double.IsInfinity(reach) || !(floor < reach)) return null;
            return Tuple.Create(floor, reach);
        }

        /// <summary>
        /// Whether a joint is driven by an axis rather than being passive or following another joint.
        /// </summary>
        public static bool IsAxisDriven(RigJoint joint)
        {
            return !joint.IsPassive && !joint.IsFollowing && joint.HasValue && joint.DriveAxes().Any();
        }

        private static IEnumerable<Tuple<double, double, bool>> Spans(Guid axisId, IEnumerable<RigJoint> joints,
            IEnumerable<KeyValuePair<IAxisDriven, Mate>> mateDrives, double angleSpan, double lengthSpan)
        {
            foreach (RigJoint joint in joints ?? Enumerable.Empty<RigJoint>())
            {
                double ratio = RatioOf(joint, axisId);
                // Zero means the axis does not drive this joint. Skipping it also keeps the
                // divisions below from dividing by zero.
                if (ratio == 0) continue;
                if (joint.Invert) ratio = -ratio;

                // An unstated limit falls back to the span given for the joint's kind of value.
                double lower = joint.Minimum ?? (joint.ValueIsAngle ? -angleSpan : -lengthSpan);
                double upper = joint.Maximum ?? (joint.ValueIsAngle ? angleSpan : lengthSpan);
                // Each limit is carried back through the offset and ratio: lower -90, upper 90,
                // offset 10 and ratio 2 give -50 and 40.
                double a = (lower - joint.Offset) / ratio;
                double b = (upper - joint.Offset) / ratio;

                // A negative ratio or Invert turns the ends round (ratio -2 gives 50 and -40),
                // hence Min and Max.
                yield return Tuple.Create(Math.Min(a, b), Math.Max(a, b), joint.Minimum != null && joint.Maximum != null);
            }

            foreach (KeyValuePair<IAxisDriven, Mate> mate in mateDrives ?? Enumerable.Empty<KeyValuePair<IAxisDriven, Mate>>())
            {
                IAxisDriven follower = mate.Key;
                Mate dimension = mate.Value;
                if (follower == null || dimension == null) continue;

                double ratio = RatioOf(follower, axisId);
                if (ratio == 0) continue;

                // An angle mate's limits are multiplied by 360/(2π), about 57.2958, so π/2 becomes
                // 90. An infinite limit counts as unstated.
                double toMetres = dimension.IsAngle ? 360.0 / (2.0 * Math.PI) : 1.0;
                double lower = double.IsInfinity(dimension.Minimum) ? (dimension.IsAngle ? -angleSpan : -lengthSpan) : dimension.Minimum * toMetres;
                double upper = double.IsInfinity(dimension.Maximum) ? (dimension.IsAngle ? angleSpan : lengthSpan) : dimension.Maximum * toMetres;
                double a = (lower - follower.Offset) / ratio;
                double b = (upper - follower.Offset) / ratio;

                yield return Tuple.Create(
                    Math.Min(a, b),
                    Math.Max(a, b),
                    !double.IsInfinity(dimension.Minimum) && !double.IsInfinity(dimension.Maximum));
            }
        }

        private static double RatioOf(IAxisDriven d, Guid axisId)
        {
            // The driver's own axis is checked before its extra drives. Of those, the first match
            // gives the scale, and no match gives 0.
            return d.AxisId == axisId
                ? d.Scale
                : d.Drives.Where(x => x.AxisId == axisId).Select(x => x.Scale).FirstOrDefault();
        }
    }
}
