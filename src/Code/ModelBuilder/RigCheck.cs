using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Media.Media3D;
using CyreNia.Model;

namespace CyreNia.Generate.ModelBuilder
{
    /// <summary>Geometry and solver for the rig being checked, ready to anchor joints and check clearances.</summary>
    public sealed class PreparedRig
    {
        public PreparedRig(RigConstraints constraints, MateSolver solver, IDictionary<string, MateDrive> mateDrives = null, IDictionary<string, string> mateNames = null)
        {
            Constraints = constraints;
            Solver = solver;
            // Null maps become empty ones, so lookups never need a null check.
            MateDrives = mateDrives ?? new Dictionary<string, MateDrive>();
            MateNames = mateNames ?? new Dictionary<string, string>();
        }

        public RigConstraints Constraints { get; private set; }
        public MateSolver Solver { get; private set; }

        /// <summary>The mate drives the model's own solver knows, so the rig's view can drive them too.</summary>
        public IDictionary<string, MateDrive> MateDrives { get; private set; }

        public IDictionary<string, string> MateNames { get; private set; }
    }

    /// <summary>What testing a rig found.</summary>
    public sealed class RigCheckResult
    {
        internal RigCheckResult(IList<string> problems, int poses, TimeSpan elapsed, IList<AxisMotion> motions = null, IList<PoseMotion> asked = null)
        {
            // Null lists become empty ones, so callers can always enumerate Motions and Asked.
            Problems = problems; Poses = poses; Elapsed = elapsed; Motions = motions ?? new List<AxisMotion>(); Asked = asked ?? new List<PoseMotion>();
        }

        /// <summary>What each view the rig asked for moves to.</summary>
        public IList<PoseMotion> Asked { get; private set; }

        /// <summary>Reasons the rig wouldn't work - empty when it's fine.</summary>
        public IList<string> Problems { get; private set; }
        public int Poses { get; private set; }
        public TimeSpan Elapsed { get; private set; }

        /// <summary>What each axis moves - what Contours shows the user when the rig passes.</summary>
        public IList<AxisMotion> Motions { get; private set; }
    }

    /// <summary>What one axis moves when it goes from one of its limits to the other.</summary>
    public sealed class AxisMotion
    {
        internal AxisMotion(string axis, string unit, double low, double high, bool reached, IList<BodyMotion> bodies, bool limited = true, double? reachedLow = null, double? reachedHigh = null, int moreParts = 0)
        {
            MoreParts = moreParts; Axis = axis ?? ""; Unit = unit ?? ""; Low = low; High = high; Reached = reached;
            Bodies = bodies ?? new List<BodyMotion>(); Limited = limited;
            // What the model can actually reach - the stated limits when it gets there, and
            // otherwise however far it went.
            ReachedLow = reached ? low : (reachedLow ?? double.NaN);
            ReachedHigh = reached ? high : (reachedHigh ?? double.NaN);
        }

        /// <summary>The lowest value reached - NaN when nothing moved at all.</summary>
        public double ReachedLow { get; private set; }

        /// <summary>The highest value reached.</summary>
        public double ReachedHigh { get; private set; }

        public int MoreParts { get; private set; }

        /// <summary>True when the axis actually moved something.</summary>
        public bool Moves { get { return !double.IsNaN(ReachedLow) && !double.IsNaN(ReachedHigh) && ReachedHigh > ReachedLow; } }

        public bool Limited { get; private set; }
        public string Axis { get; private set; }
        public string Unit { get; private set; }
        public double Low { get; private set; }
        public double High { get; private set; }

        public bool Reached { get; private set; }
        public IList<BodyMotion> Bodies { get; private set; }
    }

    /// <summary>
    /// What a move does to a cable's length, set against how far that move goes. A cable keeps
    /// its length, so what one piece gives up the others must take up.
    /// </summary>
    internal sealed class CableChange
    {
        /// <summary>
        /// Fails needs all three: Pieces above 1e-9, Share above MaxShare, and |OverRange| above
        /// MinMm. Pieces +6 and -2 give Total 4, Pieces 8 and Share 0.5. Over a step of 2,
        /// OverRange is 2, so it fails. Pieces +6 and -4 give Share 0.2 exactly, which is not above
        /// the limit.
        /// </summary>
        internal const double MaxShare = 0.2;
        internal const double MinMm = 1d;

        /// <summary>What the cable's pieces come out at in all, against how they started - negative is slack given away.</summary>
        public double Total { get; private set; }

        /// <summary>Everything the pieces took on and gave up between them, point to point.</summary>
        public double Pieces { get; private set; }

        /// <summary>What the pieces change by for every unit the axis moves.</summary>
        public double OverRange { get; private set; }

        /// <summary>The share of the piece-to-piece changes that the whole length changed by.</summary>
        public double Share { get { return Pieces > 1e-9 ? Math.Abs(Total) / Pieces : 0; } }

        public bool Fails { get { return Pieces > 1e-9 && Share > MaxShare && Math.Abs(OverRange) > MinMm; } }

        internal static CableChange Of(IList<Point3D> before, IList<Point3D> after, double step)
        {
            var total = 0d; var pieces = 0d;
            // Consecutive points make one piece each. If the lists differ in length, only the
            // pieces both have are compared.
            for (var i = 0; i + 1 < before.Count && i + 1 < after.Count; i++)
            {
                var d = (after[i + 1] - after[i]).Length - (before[i + 1] - before[i]).Length;
                total += d; pieces += Math.Abs(d);
            }
            // A step of zero or less leaves OverRange as the raw total, not a rate.
            return new CableChange { Total = total, Pieces = pieces, OverRange = step > 0 ? total / step : total };
        }

        internal string Problem(string cable, string axis, string unit, double low, double high)
        {
            // The sign of OverRange picks the wording, and the size is reported as an absolute
            // value.
            var direction = OverRange > 0 ? "stretch" : "go slack by";
            // Invariant culture keeps '.' as the decimal point, whatever the machine's locale.
            return string.Format(CultureInfo.InvariantCulture,
                "Cable '{0}' would have to {1} {2:0.#} mm as '{3}' goes from {4:0.###} to {5:0.###}{6}: its length changes by {7:0}% of what its pieces between its points change, and a cable keeps its length, so what one piece gives up the others must take up. Check the sign and size of the ratio of the joints that axis drives: each turns r / (n h) of a drum's turn, bending towards the cable the drum winds in.",
                cable, direction, Math.Abs(OverRange), axis, low, high, string.IsNullOrEmpty(unit) ? string.Empty : " " + unit, Share * 100);
        }
    }

    /// <summary>What one pose moves.</summary>
    public sealed class PoseMotion
    {
        internal PoseMotion(IDictionary<Guid, double> values, double reached, string why, IList<BodyMotion> bodies, int moreParts)
        {
            Values = values; Reached = reached; Why = why ?? ""; Bodies = bodies ?? new List<BodyMotion>(); MoreParts = moreParts;
        }

        public IDictionary<Guid, double> Values { get; private set; }

        public double Reached { get; private set; }

        /// <summary>Why the solver wouldn't go as far as the pose asked - empty when it would.</summary>
        public string Why { get; private set; }
        public IList<BodyMotion> Bodies { get; private set; }
        public int MoreParts { get; private set; }
    }

    /// <summary>One body's share of a move: the turn it took, about what, and how far it moved.</summary>
    public sealed class BodyMotion
    {
        IList<string> parts;

        internal BodyMotion(string body, double turnDegrees, Vector3D about, double moveMm)
        {
            Body = body ?? ""; TurnDegrees = turnDegrees; About = about; MoveMm = moveMm;
        }

        public string Body { get; private set; }
        public double TurnDegrees { get; private set; }
        public Vector3D About { get; private set; }
        public double MoveMm { get; private set; }

        /// <summary>The parts it moves, by the scene's own part keys.</summary>
        public IList<string> Parts { get { return parts ?? (parts = new List<string>()); } internal set { parts = value; } }
    }
}
