using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Media3D;

namespace CyreNia
{
    /// <summary>
    /// One constraint between two parts, as the <see cref="MateSolver"/> takes it: a SolidWorks mate
    /// from the mates file, a joint of the rig, or one joint's value coupled to another's.
    ///
    /// It says how far the parts are from holding it as residual rows (lengths in millimetres,
    /// angles in radians, never more than eight), and a mate that has a value (a distance, an
    /// angle, a joint's turn or travel) measures it; its last row is the one that value is held
    /// by. A limit mate or a joint is a drive: its value row is free while nothing is asked of
    /// it, and holds it to the value asked for when something is.
    ///
    /// Each side's point and direction are in its own part's frame (the assembly's, for a side on
    /// no part), so the residuals follow the parts wherever the solver puts them.
    /// </summary>
    public sealed class Mate
    {
        /// <summary>The SolidWorks mate types (swMateType_e) that Contours gives a meaning to.</summary>
        private const int CoincidentType = 0;
        private const int ConcentricType = 1;
        private const int PerpendicularType = 2;
        private const int ParallelType = 3;
        private const int TangentType = 4;
        private const int DistanceType = 5;
        private const int AngleType = 6;

        /// <summary>A joint of the rig: no SolidWorks mate.</summary>
        private const int JointType = -1;

        /// <summary>One joint's value following another's.</summary>
        private const int CouplingType = -2;

        /// <summary>The turn one step of a turning drive may take when its range does not say: 100°.</summary>
        private const double TurnStep = 1.7453292519943295;

        /// <summary>How near to 0° or 180° an angle is to count as two parallel directions.</summary>
        private const double ParallelSlack = 1e-6;

        /// <summary>What the mate holds, and so what its rows are.</summary>
        private enum Form
        {
            PointPoint, PointPlane, PointLine, LineLine, LinePlane, PlanePlane, CircleCircle, CirclePlane,
            Square, Aligned,
            TangentPlaneCylinder, TangentPlaneSphere, TangentCylinders, TangentSpheres, TangentSphereCylinder,
            DistancePlanes, DistancePointPlane, DistanceLinePlane, DistancePoints, DistancePointLine, DistanceLines,
            Angle,
            Ball, Universal, Planar, Fixed, Cylinder, Revolute, Prismatic, Arc, BallOnPlane, PinSlot, BallSlot,
            Coupling
        }

        /// <summary>
        /// Choose sets this for a SolidWorks mate. Before that it is PointPoint, the enum's first
        /// value, and Rows is still 0.
        /// </summary>
        private Form form;

        /// <summary>The side the other is measured against is <see cref="B"/>, not <see cref="A"/>.</summary>
        private bool reversed;

        /// <summary>
        /// This is only read by Choose: a name containing "Limit", in any case, makes a distance or
        /// angle mate a limit even with no range.
        /// </summary>
        private string feature;

        // The value as measured: sign × the geometry + zero, so that it reads as SolidWorks has it
        // where the assembly was exported; flipped turns the geometry's sign round.
        private double sign = 1;
        private double zero;
        private bool flipped;

        /// <summary>The line an angle turns about, in side A's part frame.</summary>
        private bool hasHinge;
        private Vector3D hinge;

        /// <summary>The distance a tangent mate holds its two surfaces' centres at.</summary>
        private double gap;

        // A joint's own geometry: a direction square to its axis on either side, a screw's lead,
        // the cosine a universal joint keeps between its axes, an arc slot's radius and the
        // direction its value is measured from, a pin slot's pin axis.
        private Vector3D squareA;
        private Vector3D squareB;
        /// <summary>
        /// NaN marks a plain cylindrical joint; any number, 0 included, makes it a screw with one
        /// more row.
        /// </summary>
        private double lead = double.NaN;
        /// <summary>
        /// A value of 0 holds the two axes square; 1 holds them pointing the same way.
        /// </summary>
        private double cosAxes;
        private double radius;
        private Vector3D from;
        private Vector3D axis;

        // A coupling's two mates and how the one follows the other.
        private Mate follower;
        private Mate leader;
        private double ratio;
        private double offset;

        /// <summary>A SolidWorks mate of the given type (swMateType_e) between two sides, to be finished by <see cref="Choose"/>.</summary>
        public Mate(string key, string name, string feature, int type, MateSide a, MateSide b)
        {
            Key = key;
            Name = name;
            this.feature = feature;
            Type = type;
            A = a;
            B = b;
            Minimum = double.NegativeInfinity;
            Maximum = double.PositiveInfinity;
            // Parts is set again wherever A or B change (Remapped, Placed), so it always names the
            // sides' parts.
            PartsFromSides();
        }

        /// <summary>
        /// This runs the public constructor with no feature, so Type is JointType (−1) and Parts
        /// come from the sides.
        /// </summary>
        private Mate(string key, string name, Guid id, Form form, MateSide a, MateSide b)
            : this(key, name, null, JointType, a, b)
        {
            this.form = form;
            JointId = id;
            IsJoint = true;
        }

        /// <summary>The name the mate is found by: its SolidWorks path, or a joint's key.</summary>
        public string Key { get; private set; }

        public string Name { get; private set; }

        /// <summary>The SolidWorks mate type (swMateType_e: 5 distance, 6 angle, ...); below 0 for a joint or a coupling.</summary>
        public int Type { get; private set; }

        public MateSide A { get; private set; }
        public MateSide B { get; private set; }

        /// <summary>The parts the mate holds, each once; -1 stands for the assembly itself.</summary>
        public int[] Parts { get; private set; }

        /// <summary>How many residual rows it writes.</summary>
        public int Rows { get; private set; }

        /// <summary>A drive: a SolidWorks limit mate, or a joint that has a value.</summary>
        public bool IsLimit { get; private set; }

        /// <summary>A joint of the rig rather than a SolidWorks mate.</summary>
        public bool IsJoint { get; private set; }

        /// <summary>The joint it stands for, or the joint that follows in a coupling.</summary>
        public Guid JointId { get; private set; }

        /// <summary>Its value is an angle, in radians; otherwise a length, in millimetres.</summary>
        public bool IsAngle { get; private set; }

        /// <summary>The range a drive keeps to; infinite where it has none.</summary>
        public double Minimum { get; private set; }
        public double Maximum { get; private set; }

        /// <summary>The mate's dimension as SolidWorks exported it; 0 for a joint.</summary>
        public double Value { get; private set; }

        /// <summary>How far a drive may be moved in one go before a move is cut into steps.</summary>
        public double StepRange { get; private set; }

        /// <summary>An angle whose two directions were parallel as exported, so that nothing yet says which way it turns.</summary>
        public bool ParallelAsExported { get; private set; }

        /// <summary>The line its angle turns about was worked out by the solver, not given by the export.</summary>
        public bool HingeGuessed { get; private set; }

        /// <summary>A range to keep to: a limit mate or a joint with a value.</summary>
        public bool HasRange { get; private set; }

        /// <summary>One value to hold: a distance or angle mate that is no limit.</summary>
        public bool HasValue { get; private set; }

        /// <summary>Whether the mate can be held the other way round (<see cref="FlipMeaning"/>).</summary>
        public bool CanFlip { get; private set; }

        /// <summary>What flipping it does, in words.</summary>
        public string FlipMeaning
        {
            get
            {
                if (!CanFlip) return string.Empty;
                return form == Form.Angle
                    ? "Flipped, the angle opens the other way about its hinge."
                    : "Flipped, the distance is held on the other side of the plane.";
            }
        }

        /// <summary>What kind of mate it is, in words.</summary>
        public string TypeName
        {
            get
            {
                if (Type >= 0) return TypeNameOf(Type, IsLimit);
                if (Type == CouplingType) return TypeNameOf(Type, false);
                switch (form)
                {
                    case Form.Ball: return "Ball joint";
                    case Form.Universal: return "Universal joint";
                    case Form.Planar: return "Planar joint";
                    case Form.Fixed: return "Fixed joint";
                    case Form.Cylinder: return double.IsNaN(lead) ? "Cylindrical joint" : "Screw joint";
                    case Form.Revolute: return "Revolute joint";
                    case Form.Prismatic: return "Prismatic joint";
                    case Form.Arc: return "Arc slot";
                    case Form.BallOnPlane: return "Ball on a plane";
                    case Form.PinSlot: return "Pin in a slot";
                    case Form.BallSlot: return "Ball in a slot";
                }
                return TypeNameOf(Type, false);
            }
        }

        /// <summary>A mate type's name in words, as SolidWorks calls it.</summary>
        public static string TypeNameOf(int type, bool limit)
        {
            switch (type)
            {
                case JointType: return "Joint";
                case CouplingType: return "Coupling";
                case CoincidentType: return "Coincident";
                case ConcentricType: return "Concentric";
                case PerpendicularType: return "Perpendicular";
                case ParallelType: return "Parallel";
                case TangentType: return "Tangent";
                case DistanceType: return limit ? "Limit distance" : "Distance";
                case AngleType: return limit ? "Limit angle" : "Angle";
                case 8: return "Symmetric";
                case 9: return "Cam follower";
                case 10: return "Gear";
                case 11: return "Width";
                case 12: return "Lock to sketch";
                case 13: return "Rack and pinion";
                case 15: return "Path";
                case MateSet.LockType: return "Lock";
                case 17: return "Screw";
                case 18: return "Linear coupler";
                case 19: return "Universal joint";
                case MateSet.CoordinateType: return "Coordinate";
                case 21: return "Slot";
                case 22: return "Hinge";
                case 24: return "Profile center";
                case 25: return "Magnetic";
            }
            return "Mate type " + type;
        }

        // ------------------------------------------------------------------
        // The rig's joints.
        // ------------------------------------------------------------------

        /// <summary>A ball joint: the two sides' points held together.</summary>
        public static Mate Ball(string key, string name, Guid id, MateSide a, MateSide b)
        {
            return new Mate(key, name, id, Form.Ball, a, b).Finished(false, false, 0, 0, 0);
        }

        /// <summary>
        /// A universal joint: the two sides' points held together, and the parent's axis (a's
        /// direction) and the child's (b's) kept at the angle whose cosine is <paramref name="cosAxes"/>.
        /// </summary>
        public static Mate Universal(string key, string name, Guid id, MateSide a, MateSide b, double cosAxes)
        {
            var m = new Mate(key, name, id, Form.Universal, a, b);
            m.cosAxes = cosAxes;
            return m.Finished(false, false, 0, 0, 0);
        }

        /// <summary>A planar joint: the child's plane held on the parent's, free to slide and turn on it.</summary>
        public static Mate Planar(string key, string name, Guid id, MateSide a, MateSide b)
        {
            return new Mate(key, name, id, Form.Planar, a, b).Finished(false, false, 0, 0, 0);
        }

        /// <summary>
        /// A fixed joint: the two lines held together, and the two square directions
        /// (<paramref name="squareA"/> in a's part, <paramref name="squareB"/> in b's) kept together.
        /// </summary>
        public static Mate Fixed(string key, string name, Guid id, MateSide a, MateSide b, Vector3D squareA, Vector3D squareB)
        {
            var m = new Mate(key, name, id, Form.Fixed, a, b);
            m.squareA = Unit(squareA);
            m.squareB = Unit(squareB);
            return m.Finished(false, false, 0, 0, 0);
        }

        /// <summary>
        /// A cylindrical joint, whose value is how far the child slides along the parent's line; a
        /// screw when <paramref name="lead"/> is a number: the child turns once for each lead it slides.
        /// </summary>
        public static Mate Cylinder(string key, string name, Guid id, MateSide a, MateSide b,
            Vector3D squareA, Vector3D squareB, double lead, double low, double high, double stepRange)
        {
            var m = new Mate(key, name, id, Form.Cylinder, a, b);
            m.squareA = Unit(squareA);
            m.squareB = Unit(squareB);
            m.lead = lead;
            return m.Finished(true, false, low, high, stepRange);
        }

        /// <summary>
        /// A revolute joint (<paramref name="angle"/>), whose value is the child's turn about the
        /// parent's line, from the square directions together; or a prismatic one, whose value is
        /// how far the child has slid along it.
        /// </summary>
        public static Mate Joint(string key, string name, Guid id, bool angle, MateSide a, MateSide b,
            Vector3D squareA, Vector3D squareB, double low, double high, double stepRange)
        {
            var m = new Mate(key, name, id, angle ? Form.Revolute : Form.Prismatic, a, b);
            m.squareA = Unit(squareA);
            m.squareB = Unit(squareB);
            return m.Finished(true, angle, low, high, stepRange);
        }

        /// <summary>
        /// An arc slot: the line on the other part kept on the circle, along its axis; its value is
        /// the turn about the circle's centre from <paramref name="from"/> (in the circle's part).
        /// </summary>
        public static Mate Arc(string key, string name, Guid id, MateSide circle, MateSide line, Vector3D from,
            double radius, double low, double high)
        {
            var m = new Mate(key, name, id, Form.Arc, circle, line);
            m.from = Unit(from);
            m.radius = radius;
            // An arc slot's step is always a 100° turn.
            return m.Finished(true, true, low, high, TurnStep);
        }

        /// <summary>A ball on a plane: the point kept on the plane, free otherwise.</summary>
        public static Mate BallOnPlane(string key, string name, Guid id, MateSide plane, MateSide point)
        {
            return new Mate(key, name, id, Form.BallOnPlane, plane, point).Finished(false, false, 0, 0, 0);
        }

        /// <summary>
        /// A pin (<paramref name="pin"/>) or a ball in a slot: the primary side's point kept on the
        /// slot's line, a pin's axis kept along <paramref name="axis"/> (in the slot's part); its value
        /// is how far it has slid along the slot.
        /// </summary>
        public static Mate Slot(string key, string name, Guid id, bool pin, MateSide slot, MateSide primary,
            Vector3D axis, double low, double high, double stepRange)
        {
            var m = new Mate(key, name, id, pin ? Form.PinSlot : Form.BallSlot, slot, primary);
            m.axis = Unit(axis);
            return m.Finished(true, false, low, high, stepRange);
        }

        /// <summary>
        /// The follower's value held at <paramref name="ratio"/> times the leader's, plus
        /// <paramref name="offset"/>, each in its own solver units.
        /// </summary>
        public static Mate Coupling(string key, string name, Mate follower, Mate leader, double ratio, double offset)
        {
            // This is the public constructor with a null feature: Type is CouplingType, and the
            // sides are the follower's.
            var m = new Mate(key, name, null, CouplingType, follower.A, follower.B)
            {
                form = Form.Coupling,
                follower = follower,
                leader = leader,
                ratio = ratio,
                offset = offset,
                JointId = follower.JointId,
                IsAngle = follower.IsAngle,
            };
            // A coupling reaches the leader's parts as well, so both mates' parts are listed, each
            // once.
            m.Parts = follower.Parts.Concat(leader.Parts).Distinct().ToArray();
            // A coupling always writes exactly one row: the follower's value against the leader's.
            m.Rows = m.CountRows();
            return m;
        }

        /// <summary>A joint made whole: a drive between <paramref name="low"/> and <paramref name="high"/>, or no drive at all.</summary>
        private Mate Finished(bool drive, bool angle, double low, double high, double stepRange)
        {
            // A joint's drive is a limit with a range and never a held value, so HasValue stays
            // false.
            IsLimit = drive;
            HasRange = drive;
            IsAngle = angle;
            if (drive)
            {
                // A range given high to low is put right: low 30 with high 10 gives 10 to 30.
                Minimum = Math.Min(low, high);
                Maximum = Math.Max(low, high);
                StepRange = stepRange;
            }
            Rows = CountRows();
            return this;
        }

        // ------------------------------------------------------------------
        // SolidWorks mates.
        // ------------------------------------------------------------------

        /// <summary>
        /// Takes the line an angle mate turns about from the export, in side A's part frame: where
        /// the two sides' directions cross.
        /// </summary>
        public void UseDocumentHinge(Vector3D hinge)
        {
            // A zero-length hinge is ignored, so the angle stays without one and counts as
            // parallel as exported.
            if (hinge.Length < 1e-12) return;
            this.hinge = Unit(hinge);
            hasHinge = true;
        }

        /// <summary>
        /// Finishes a SolidWorks mate: what it holds between its two sides' shapes, its dimension
        /// <paramref name="param"/> and, for a limit, its range (metres or radians, as the file has
        /// them), measured against where <paramref name="parts"/> were exported. False, with the
        /// reason, for a mate Contours does not solve.
        /// </summary>
        public bool Choose(double param, double? min, double? max, IList<MatePart> parts, out string reason)
        {
            reason = null;
            bool length = Type == DistanceType;
            // Only distance and angle mates can be limits: any bound given, or "Limit" in the
            // feature name, makes one.
            bool limit = (Type == DistanceType || Type == AngleType)
                && (min.HasValue || max.HasValue || (feature ?? string.Empty).IndexOf("Limit", StringComparison.OrdinalIgnoreCase) >= 0);
            // The file holds metres and the solver millimetres, so 0.025 m becomes 25 mm. Angles
            // stay in radians.
            double scale = length ? 1000.0 : 1.0;

            Form? chosen = FormFor();
            // The reason tells a known type on shapes it can't pair apart from a type with no
            // meaning here at all.
            if (chosen == null)
            {
                reason = Type == CoincidentType || Type == ConcentricType || Type == PerpendicularType
                    || Type == ParallelType || Type == TangentType || Type == DistanceType || Type == AngleType
                    ? "A " + TypeNameOf(Type, limit).ToLowerInvariant() + " mate between " + ShapeWord(A.Shape) + " and "
                      + ShapeWord(B.Shape) + " isn't one Contours solves."
                    : TypeNameOf(Type, limit) + " mates aren't ones Contours solves: rig what it does with a joint.";
                return false;
            }
            form = chosen.Value;

            // A side on no part (−1), or past the end of the list, is measured in the assembly
            // frame.
            Func<int, PartPose> exported = i => i < 0 || i >= parts.Count ? PartPose.Identity : parts[i].Exported;
            if (form == Form.TangentPlaneCylinder || form == Form.TangentPlaneSphere)
            {
                // The gap takes the side of the plane the centre was exported on: with radius 10
                // and the centre on the negative side, the gap is −10.
                gap = Raw(exported) < 0 ? -Other.Radius : Other.Radius;
            }
            else if (form == Form.TangentCylinders || form == Form.TangentSpheres || form == Form.TangentSphereCylinder)
            {
                double apart = Raw(exported);
                double outside = A.Radius + B.Radius;
                double inside = Math.Abs(A.Radius - B.Radius);
                // This picks outside or inside tangency, whichever is nearer the exported centre
                // distance. Radii 10 and 4 with centres 13 apart is nearer 14 than 6, so the gap
                // is 14.
                gap = Math.Abs(apart - outside) <= Math.Abs(apart - inside) ? outside : inside;
            }

            IsAngle = form == Form.Angle;
            if (Type == DistanceType || Type == AngleType)
            {
                IsLimit = limit;
                HasRange = limit;
                HasValue = !limit;
                Value = param * scale;
                if (limit)
                {
                    double low = min.HasValue ? min.Value * scale : double.NegativeInfinity;
                    double high = max.HasValue ? max.Value * scale : double.PositiveInfinity;
                    Minimum = Math.Min(low, high);
                    Maximum = Math.Max(low, high);
                }
                // Only a signed measure can be flipped: a distance from a plane, or an angle
                // turned about a hinge.
                CanFlip = form == Form.DistancePlanes || form == Form.DistancePointPlane || form == Form.DistanceLinePlane
                    || (form == Form.Angle && hasHinge);
                ParallelAsExported = form == Form.Angle && !hasHinge;

                // The measure reads as SolidWorks's dimension where the assembly was exported.
                double raw = Raw(exported);
                if (form == Form.Angle)
                    sign = Math.Abs(Wrap(Value - raw)) <= Math.Abs(Wrap(Value - (Math.PI - raw))) ? 1 : -1;
                else if (CanFlip)
                    sign = raw < 0 ? -1 : 1;
                // Whatever the sign, zero makes Measure return Value for the exported pose.
                zero = Value - sign * raw;
                StepRange = RangeStep(parts);
            }
            // This is counted last, since the rows depend on the form, limit, value and hinge just
            // set.
            Rows = CountRows();
            return true;
        }

        /// <summary>
        /// The mate with the user's range, value or flip in place of SolidWorks's; null leaves
        /// each as it was. The numbers are in solver units.
        /// </summary>
        public Mate Overridden(double? min, double? max, double? value, bool flip)
        {
            var m = Copy();
            // A null bound keeps the mate's own; bounds given the wrong way round are swapped.
            double low = min ?? Minimum, high = max ?? Maximum;
            m.Minimum = Math.Min(low, high);
            m.Maximum = Math.Max(low, high);
            m.Value = value ?? Value;
            // A flip is dropped for a mate that can't be flipped.
            m.flipped = flip && CanFlip;
            // A limit mate's step follows its new range, while a joint keeps the step it was built
            // with. With no parts and an endless length range, the old step stays, or 100 mm.
            if (IsLimit && !IsJoint) m.StepRange = m.RangeStep(null);
            // The value can change the rows: an angle overridden to 0° or 180° with no hinge
            // trades its value row for two parallel rows.
            m.Rows = m.CountRows();
            return m;
        }

        /// <summary>
        /// The mate re-stated on other sides: the same geometry expressed in the parts it is now on.
        /// <paramref name="turnA"/> turns side A's old part frame into its new one.
        /// </summary>
        public Mate Remapped(MateSide a, MateSide b, Rotation3 turnA)
        {
            var m = Copy();
            m.A = a;
            m.B = b;
            // The hinge is in side A's part frame, so it is turned into A's new part.
            if (hasHinge) m.hinge = turnA.Apply(hinge);
            m.PartsFromSides();
            return m;
        }

        /// <summary>
        /// The mate of a model placed among others: renamed, its parts after
        /// <paramref name="partOffset"/> others, and any side on the assembly itself turned by
        /// <paramref name="turn"/> and shifted by <paramref name="shift"/> millimetres.
        /// </summary>
        public Mate Placed(string key, string name, int partOffset, Rotation3 turn, Vector3D shift)
        {
            var m = Copy();
            m.Key = key;
            m.Name = name;
            // Sides on parts only move their index; sides on the assembly have their point and
            // direction turned and shifted.
            m.A = PlacedSide(A, partOffset, turn, shift);
            m.B = PlacedSide(B, partOffset, turn, shift);
            // Directions kept in side A's frame move only where A is on the assembly; on a part
            // they follow the part.
            if (hasHinge && A.Part < 0) m.hinge = turn.Apply(hinge);
            if (A.Part < 0) { m.squareA = turn.Apply(squareA); m.from = turn.Apply(from); m.axis = turn.Apply(axis); }
            // squareB is in side B's frame, so it follows B.
            if (B.Part < 0) m.squareB = turn.Apply(squareB);
            m.PartsFromSides();
            return m;
        }

        /// <summary>
        /// An angle mate whose directions were parallel as exported, turning about
        /// <paramref name="free"/> (in side A's part frame, or the assembly's where A is on none).
        /// </summary>
        public Mate WithHinge(Vector3D free)
        {
            var m = Copy();
            m.hinge = Unit(free);
            m.hasHinge = true;
            m.HingeGuessed = true;
            m.ParallelAsExported = false;
            // With a hinge the angle has a sign, so it may be flipped and no longer holds
            // parallel.
            m.CanFlip = form == Form.Angle;
            // A held angle now writes one value row in place of the two parallel rows.
            m.Rows = m.CountRows();
            return m;
        }

        /// <summary>A value a flipped mate measured, as the mate unflipped reads it.</summary>
        public double FlippedBack(double value)
        {
            // Flipped reads −sign·raw + zero and unflipped reads sign·raw + zero, so the two sum
            // to 2·zero. With zero 0, a flipped −12 reads back as 12.
            return CanFlip ? 2 * zero - value : value;
        }

        // ------------------------------------------------------------------
        // The value and the rows.
        // ------------------------------------------------------------------

        /// <summary>
        /// The mate's value with the parts where <paramref name="pose"/> puts them, in radians or
        /// millimetres; NaN for a mate with no value.
        /// </summary>
        public double Measure(Func<int, PartPose> pose)
        {
            // Geometric mates and couplings have no value of their own.
            if (form == Form.Coupling || (!IsLimit && !HasValue)) return double.NaN;
            double v = (flipped ? -sign : sign) * Raw(pose) + zero;
            // An angle is put on the turn nearest its range's middle, so a reading does not jump
            // by 2π inside it.
            return IsAngle ? Branch(v) : v;
        }

        /// <summary>
        /// Writes the mate's <see cref="Rows"/> residuals into <paramref name="r"/> from
        /// <paramref name="offset"/> on: zero where it holds. A drive's value row holds it to
        /// <paramref name="target"/>, and is zero while that is NaN.
        /// </summary>
        public void Residuals(Func<int, PartPose> pose, Func<Mate, double> valueOf, double target, double[] r, int offset)
        {
            int i = offset;
            if (form == Form.Coupling)
            {
                // Both values are measured afresh from the pose; an angle's miss is taken the
                // short way round.
                double gone = follower.Measure(pose) - (ratio * leader.Measure(pose) + this.offset);
                r[i] = follower.IsAngle ? Wrap(gone) : gone;
                return;
            }

            // Where the sides' shapes differ, FormFor has made Ref the plane, line or cylinder, so
            // d is the normal or axis measured along.
            MateSide refSide = Ref, other = Other;
            // A side on no part is in the assembly frame and gets the identity pose.
            PartPose pr = Pose(pose, refSide.Part), po = Pose(pose, other.Part);
            Vector3D p = pr.Point(refSide.Point), q = po.Point(other.Point);
            Vector3D d = pr.Direction(refSide.Direction), e = po.Direction(other.Direction);

            switch (form)
            {
                case Form.PointPoint:
                case Form.Ball:
                    Put(r, ref i, q - p);
                    break;
                case Form.PointPlane:
                case Form.BallOnPlane:
                    // This is the signed distance of the point from the plane along its normal.
                    r[i++] = Vector3D.DotProduct(q - p, d);
                    break;
                case Form.PointLine:
                    // OnLine and Along take the reference direction in its part frame. Their two
                    // square directions then turn with the part instead of jumping as the world
                    // direction changes.
                    OnLine(r, ref i, q, p, refSide.Direction, pr);
                    break;
                case Form.LineLine:
                    Along(r, ref i, e, refSide.Direction, pr);
                    OnLine(r, ref i, q, p, refSide.Direction, pr);
                    break;
                case Form.LinePlane:
                    r[i++] = Vector3D.DotProduct(e, d);
                    r[i++] = Vector3D.DotProduct(q - p, d);
                    break;
                case Form.PlanePlane:
                case Form.CirclePlane:
                    Along(r, ref i, e, refSide.Direction, pr);
                    r[i++] = Vector3D.DotProduct(q - p, d);
                    break;
                case Form.CircleCircle:
                    Put(r, ref i, q - p);
                    Along(r, ref i, e, refSide.Direction, pr);
                    break;
                case Form.Square:
                    r[i++] = Vector3D.DotProduct(e, d);
                    break;
                case Form.Aligned:
                    Along(r, ref i, e, refSide.Direction, pr);
                    break;
                case Form.TangentPlaneCylinder:
                    r[i++] = Vector3D.DotProduct(e, d);
                    // The cylinder's axis lies in the plane at gap from it; gap is signed, so the
                    // side is kept.
                    r[i++] = Vector3D.DotProduct(q - p, d) - gap;
                    break;
                case Form.TangentPlaneSphere:
                    r[i++] = Vector3D.DotProduct(q - p, d) - gap;
                    break;
                case Form.TangentCylinders:
                    Along(r, ref i, e, refSide.Direction, pr);
                    // The axes are held parallel, and their distance apart is held at the sum or
                    // difference of the radii.
                    r[i++] = Across(q - p, d).Length - gap;
                    break;
                case Form.TangentSpheres:
                    r[i++] = (q - p).Length - gap;
                    break;
                case Form.TangentSphereCylinder:
                    r[i++] = Across(q - p, d).Length - gap;
                    break;
                case Form.DistancePlanes:
                case Form.DistanceLines:
                    Along(r, ref i, e, refSide.Direction, pr);
                    break;
                case Form.DistanceLinePlane:
                    r[i++] = Vector3D.DotProduct(e, d);
                    break;
                case Form.Angle:
                    // With no hinge, a 0° or 180° angle is held by two parallel rows; any other
                    // angle is held only by its value row below.
                    if (HoldsParallel) Along(r, ref i, e, refSide.Direction, pr);
                    break;
                case Form.Universal:
                    Put(r, ref i, q - p);
                    r[i++] = Vector3D.DotProduct(d, e) - cosAxes;
                    break;
                case Form.Planar:
                    r[i++] = Vector3D.DotProduct(q - p, d);
                    Along(r, ref i, e, refSide.Direction, pr);
                    break;
                case Form.Fixed:
                    Put(r, ref i, q - p);
                    Along(r, ref i, e, refSide.Direction, pr);
                    // The turn about the shared line is held at 0, so the square directions line
                    // up.
                    r[i++] = Turn(pr, po, d);
                    break;
                case Form.Cylinder:
                    OnLine(r, ref i, q, p, refSide.Direction, pr);
                    Along(r, ref i, e, refSide.Direction, pr);
                    if (!double.IsNaN(lead))
                    {
                        double slide = Vector3D.DotProduct(q - p, d);
                        // A lead of 0 locks the slide. Otherwise the turn follows the slide: lead
                        // 5 mm with slide 2.5 mm wants a half turn, π.
                        r[i++] = lead == 0 ? slide : Wrap(Turn(pr, po, d) - 2 * Math.PI * slide / lead);
                    }
                    break;
                case Form.Revolute:
                    OnLine(r, ref i, q, p, refSide.Direction, pr);
                    Along(r, ref i, e, refSide.Direction, pr);
                    // A revolute joint's slide is held at 0; its turn is the value row below.
                    r[i++] = Vector3D.DotProduct(q - p, d);
                    break;
                case Form.Prismatic:
                    OnLine(r, ref i, q, p, refSide.Direction, pr);
                    Along(r, ref i, e, refSide.Direction, pr);
                    // A prismatic joint's turn is held at 0; its slide is the value row below.
                    r[i++] = Turn(pr, po, d);
                    break;
                case Form.Arc:
                    Along(r, ref i, e, refSide.Direction, pr);
                    // The line stays at radius from the circle's centre, across the circle's axis.
                    r[i++] = Across(q - p, d).Length - radius;
                    break;
                case Form.PinSlot:
                    OnLine(r, ref i, q, p, refSide.Direction, pr);
                    // A pin's axis is held along axis, which is in the slot's part frame; a ball
                    // has no axis to hold.
                    Along(r, ref i, e, axis, pr);
                    break;
                case Form.BallSlot:
                    OnLine(r, ref i, q, p, refSide.Direction, pr);
                    break;
            }

            if (IsLimit)
            {
                // While no target is asked for, the row is zero and the drive is free.
                r[i++] = double.IsNaN(target) ? 0 : Difference(Measure(pose), target);
            }
            else if (HasValue && !HoldsParallel)
            {
                // The value row is skipped where the parallel rows already hold the angle.
                r[i++] = Difference(Measure(pose), Value);
            }
        }

        /// <summary>How many rows <see cref="Residuals"/> writes, for the mate as it now stands.</summary>
        private int CountRows()
        {
            // This must count exactly what Residuals writes. For example, a revolute drive writes
            // 2 on-line rows, 2 along rows and 1 slide row, plus its value row: 6.
            int rows;
            switch (form)
            {
                case Form.PointPoint: case Form.Ball: rows = 3; break;
                case Form.PointPlane: case Form.BallOnPlane: rows = 1; break;
                case Form.PointLine: rows = 2; break;
                case Form.LineLine: rows = 4; break;
                case Form.LinePlane: rows = 2; break;
                case Form.PlanePlane: case Form.CirclePlane: rows = 3; break;
                case Form.CircleCircle: rows = 5; break;
                case Form.Square: rows = 1; break;
                case Form.Aligned: rows = 2; break;
                case Form.TangentPlaneCylinder: rows = 2; break;
                case Form.TangentPlaneSphere: rows = 1; break;
                case Form.TangentCylinders: rows = 3; break;
                case Form.TangentSpheres: case Form.TangentSphereCylinder: rows = 1; break;
                case Form.DistancePlanes: case Form.DistanceLines: rows = 2; break;
                case Form.DistanceLinePlane: rows = 1; break;
                case Form.Angle: rows = HoldsParallel ? 2 : 0; break;
                case Form.Universal: rows = 4; break;
                case Form.Planar: rows = 3; break;
                case Form.Fixed: rows = 6; break;
                case Form.Cylinder: rows = double.IsNaN(lead) ? 4 : 5; break;
                case Form.Revolute: case Form.Prismatic: rows = 5; break;
                case Form.Arc: rows = 3; break;
                case Form.PinSlot: rows = 4; break;
                case Form.BallSlot: rows = 2; break;
                // A coupling returns early: its one row is its value and gets no extra row.
                case Form.Coupling: return 1;
                default: rows = 0; break;
            }
            // This adds a drive's value row, or a held value's row where the parallel rows don't
            // stand in for it.
            if (IsLimit || (HasValue && !HoldsParallel)) rows++;
            return rows;
        }

        /// <summary>
        /// A fixed angle at 0° or 180° with no line to turn about: the two directions are held
        /// parallel, since one angle row cannot hold them there.
        /// </summary>
        private bool HoldsParallel
        {
            get
            {
                // A limit or hinged angle is never held parallel.
                if (form != Form.Angle || hasHinge || IsLimit) return false;
                double v = Wrap(Value);
                // Parallel here means within 1e-6 rad of 0 or ±π.
                return Math.Abs(v) < ParallelSlack || Math.PI - Math.Abs(v) < ParallelSlack;
            }
        }

        /// <summary>
        /// The geometry the value is made of: a signed distance from a plane, a distance, an angle
        /// about the hinge (or between the directions, where there is none), a joint's turn or slide.
        /// </summary>
        private double Raw(Func<int, PartPose> pose)
        {
            MateSide refSide = Ref, other = Other;
            PartPose pr = Pose(pose, refSide.Part), po = Pose(pose, other.Part);
            Vector3D p = pr.Point(refSide.Point), q = po.Point(other.Point);
            Vector3D d = pr.Direction(refSide.Direction), e = po.Direction(other.Direction);
            switch (form)
            {
                case Form.DistancePlanes:
                case Form.DistancePointPlane:
                case Form.DistanceLinePlane:
                case Form.TangentPlaneCylinder:
                case Form.TangentPlaneSphere:
                case Form.Prismatic:
                case Form.Cylinder:
                case Form.PinSlot:
                case Form.BallSlot:
                    // This is the signed distance of the other side's point along the reference
                    // normal or axis.
                    return Vector3D.DotProduct(q - p, d);
                case Form.DistancePoints:
                case Form.TangentSpheres:
                    return (q - p).Length;
                case Form.DistancePointLine:
                case Form.DistanceLines:
                case Form.TangentCylinders:
                case Form.TangentSphereCylinder:
                    // This is the distance from the reference line, taken across it.
                    return Across(q - p, d).Length;
                case Form.Angle:
                    // The hinge is stored in side A's frame, so it is posed with A's part.
                    if (hasHinge) return Turned(d, e, Pose(pose, A.Part).Direction(hinge));
                    // This is unsigned, in [0, π]. atan2 of |d×e| and d·e stays accurate near 0
                    // and π.
                    return Math.Atan2(Vector3D.CrossProduct(d, e).Length, Vector3D.DotProduct(d, e));
                case Form.Revolute:
                    return Turn(pr, po, d);
                case Form.Arc:
                    // This is the turn about the circle's axis from the posed from direction to
                    // the line's offset from the centre.
                    return Turned(pr.Direction(from), Across(q - p, d), d);
            }
            // Forms with no value give NaN.
            return double.NaN;
        }

        // ------------------------------------------------------------------
        // Which shapes a SolidWorks mate holds, and how.
        // ------------------------------------------------------------------

        /// <summary>What a SolidWorks mate between these two shapes holds; null where Contours has nothing for it.</summary>
        private Form? FormFor()
        {
            // This is cleared first, so a second Choose does not keep a reversal from the first.
            reversed = false;
            char a = ShapeClass(A.Shape), b = ShapeClass(B.Shape);
            Func<char, char, bool> pair = (x, y) => (a == x && b == y) || (a == y && b == x);
            // This always returns true, so it can sit in a condition. It makes the side of shape c
            // the reference, and keeps A where both sides are c.
            Func<char, bool> refOn = c => { reversed = b == c && a != c; return true; };

            switch (Type)
            {
                case CoincidentType:
                    // Coincident takes no cylinders, cones or spheres, though ShapeClass would
                    // read them as lines and points.
                    if (A.Shape == MateShape.Cylinder || B.Shape == MateShape.Cylinder || A.Shape == MateShape.Cone
                        || B.Shape == MateShape.Cone || A.Shape == MateShape.Sphere || B.Shape == MateShape.Sphere) return null;
                    if (pair('P', 'P')) return Form.PointPoint;
                    if (pair('P', 'S') && refOn('S')) return Form.PointPlane;
                    if (pair('P', 'L') && refOn('L')) return Form.PointLine;
                    if (pair('L', 'L')) return Form.LineLine;
                    if (pair('L', 'S') && refOn('S')) return Form.LinePlane;
                    if (pair('S', 'S')) return Form.PlanePlane;
                    if (pair('C', 'C')) return Form.CircleCircle;
                    if (pair('C', 'S') && refOn('S')) return Form.CirclePlane;
                    return null;

                case ConcentricType:
                    // Concentric circles are taken as their axes.
                    a = a == 'C' ? 'L' : a; b = b == 'C' ? 'L' : b;
                    if (pair('L', 'L')) return Form.LineLine;
                    if (pair('P', 'P')) return Form.PointPoint;
                    if (pair('P', 'L') && refOn('L')) return Form.PointLine;
                    return null;

                case PerpendicularType:
                case ParallelType:
                    a = a == 'C' ? 'L' : a; b = b == 'C' ? 'L' : b;
                    // A point has no direction to be parallel or square.
                    if (a == 'P' || b == 'P') return null;
                    // Parallel between two alike shapes, or perpendicular between a line and a
                    // plane, aligns the directions; the rest square them. A line parallel to a
                    // plane is square to its normal.
                    return (a == b) == (Type == ParallelType) ? Form.Aligned : Form.Square;

                case TangentType:
                    if (pair('S', 'Y') && refOn('S')) return Form.TangentPlaneCylinder;
                    if (pair('S', 'B') && refOn('S')) return Form.TangentPlaneSphere;
                    if (pair('Y', 'Y')) return Form.TangentCylinders;
                    if (pair('B', 'B')) return Form.TangentSpheres;
                    if (pair('B', 'Y') && refOn('Y')) return Form.TangentSphereCylinder;
                    return null;

                case DistanceType:
                    // A distance to a circle is taken from its centre.
                    a = a == 'C' ? 'P' : a; b = b == 'C' ? 'P' : b;
                    if (pair('S', 'S')) return Form.DistancePlanes;
                    if (pair('P', 'S') && refOn('S')) return Form.DistancePointPlane;
                    if (pair('L', 'S') && refOn('S')) return Form.DistanceLinePlane;
                    if (pair('P', 'P')) return Form.DistancePoints;
                    if (pair('P', 'L') && refOn('L')) return Form.DistancePointLine;
                    if (pair('L', 'L')) return Form.DistanceLines;
                    return null;

                case AngleType:
                    // Any two shapes with a direction can form an angle; their directions give it.
                    if (a == 'P' || b == 'P') return null;
                    return Form.Angle;
            }
            return null;
        }

        /// <summary>
        /// A shape as a mate takes it: P a point (or a sphere's centre), L a line (a cylinder's or
        /// a cone's axis), S a plane, C a circle; Y and B stand for the cylinder and the sphere
        /// themselves, where their surface matters.
        /// </summary>
        private char ShapeClass(MateShape s)
        {
            switch (s)
            {
                case MateShape.Point: return 'P';
                case MateShape.Line: return 'L';
                case MateShape.Circle: return 'C';
                case MateShape.Plane: return 'S';
                // Cylinders and spheres are surfaces only to a tangent mate; otherwise they are
                // taken as their axis or centre.
                case MateShape.Cylinder: return Type == TangentType ? 'Y' : 'L';
                case MateShape.Sphere: return Type == TangentType ? 'B' : 'P';
                case MateShape.Cone: return 'L';
            }
            return '?';
        }

        private static string ShapeWord(MateShape s)
        {
            switch (s)
            {
                case MateShape.Point: return "a point";
                case MateShape.Line: return "a line";
                case MateShape.Circle: return "a circle";
                case MateShape.Plane: return "a plane";
                case MateShape.Cylinder: return "a cylinder";
                case MateShape.Sphere: return "a sphere";
                case MateShape.Cone: return "a cone";
            }
            return "a shape of kind " + (int)s;
        }

        /// <summary>
        /// How far a limit mate may go in one step: its range, or where that is endless, a turn of
        /// 100° or half the spread of the parts.
        /// </summary>
        private double RangeStep(IList<MatePart> parts)
        {
            // A finite range is taken as one step whole: 10 to 40 mm gives 30.
            if (!double.IsInfinity(Minimum) && !double.IsInfinity(Maximum) && Maximum > Minimum) return Maximum - Minimum;
            if (IsAngle) return TurnStep;
            // With no parts to go by, a step already set is kept; otherwise 100 mm.
            if (parts == null || parts.Count == 0) return StepRange > 0 ? StepRange : 100;
            var centres = parts.Select(x => x.Exported.Point(x.Centre)).ToList();
            double across = 0;
            // The spread is the farthest centre from the first part's, as exported: centres at 0,
            // 80 and 150 mm along a line give 150.
            foreach (var c in centres) across = Math.Max(across, (c - centres[0]).Length);
            // A spread of 1 mm or less falls back to 100 mm.
            return across > 1 ? across : 100;
        }

        // ------------------------------------------------------------------
        // Geometry.
        // ------------------------------------------------------------------

        private MateSide Ref { get { return reversed ? B : A; } }
        private MateSide Other { get { return reversed ? A : B; } }

        private static PartPose Pose(Func<int, PartPose> pose, int part)
        {
            return part < 0 ? PartPose.Identity : pose(part);
        }

        /// <summary>The mate's value difference: an angle's taken the short way round.</summary>
        private double Difference(double value, double target)
        {
            return IsAngle ? Wrap(value - target) : value - target;
        }

        /// <summary>An angle's value on the turn around the middle of its range, so that it does not jump inside it.</summary>
        private double Branch(double v)
        {
            // For a range of −10° to 350° the middle is 170°, so a reading of −170° is given as
            // 190°. With only a minimum, the middle is half a turn above it; with no bounds, it is
            // the held value or 0.
            double middle = !double.IsInfinity(Minimum) && !double.IsInfinity(Maximum) ? (Minimum + Maximum) / 2
                : !double.IsInfinity(Minimum) ? Minimum + Math.PI
                : !double.IsInfinity(Maximum) ? Maximum - Math.PI
                : HasValue ? Value : 0;
            return middle + Wrap(v - middle);
        }

        /// <summary>An angle in (-π, π].</summary>
        private static double Wrap(double a)
        {
            if (double.IsNaN(a) || double.IsInfinity(a)) return a;
            // IEEERemainder gives a value in [−π, π]; −π is moved to π.
            a = Math.IEEERemainder(a, 2 * Math.PI);
            return a <= -Math.PI ? a + 2 * Math.PI : a;
        }

        private static Vector3D Unit(Vector3D v)
        {
            // A zero vector is returned as it is, not as NaN.
            if (v.Length > 1e-12) v.Normalize();
            return v;
        }

        /// <summary>A unit direction square to <paramref name="d"/>, fixed by <paramref name="d"/> alone.</summary>
        private static Vector3D Square(Vector3D d)
        {
            // For a d of unit length, this crosses with X unless d lies mostly along X, then with
            // Y, so the two are never near parallel.
            var s = Vector3D.CrossProduct(d, Math.Abs(d.X) < 0.9 ? new Vector3D(1, 0, 0) : new Vector3D(0, 1, 0));
            return Unit(s);
        }

        /// <summary>What of <paramref name="v"/> lies across the line <paramref name="d"/>.</summary>
        private static Vector3D Across(Vector3D v, Vector3D d)
        {
            // The guard covers a zero d, which leaves v whole.
            return v - Vector3D.DotProduct(v, d) / Math.Max(d.LengthSquared, 1e-300) * d;
        }

        /// <summary>The signed turn about <paramref name="n"/> from <paramref name="a"/> to <paramref name="b"/>, each seen across it.</summary>
        private static double Turned(Vector3D a, Vector3D b, Vector3D n)
        {
            // This is a·b less the parts along n: the cosine term seen across n.
            double across = Vector3D.DotProduct(a, b) - Vector3D.DotProduct(a, n) * Vector3D.DotProduct(b, n) / Math.Max(n.LengthSquared, 1e-300);
            // Dividing by |n| on both terms means n need not be of unit length.
            return Math.Atan2(Vector3D.DotProduct(Vector3D.CrossProduct(a, b), n) / Math.Max(n.Length, 1e-300), across);
        }

        /// <summary>A joint's turn: side B's square direction from side A's, about the line <paramref name="d"/>.</summary>
        private double Turn(PartPose pr, PartPose po, Vector3D d)
        {
            // squareA belongs to side A's part, and reversed puts A on po, so the poses are
            // swapped back here.
            Vector3D sa = (reversed ? po : pr).Direction(squareA);
            Vector3D sb = (reversed ? pr : po).Direction(squareB);
            return Turned(sa, sb, d);
        }

        private static void Put(double[] r, ref int i, Vector3D v)
        {
            r[i++] = v.X;
            r[i++] = v.Y;
            r[i++] = v.Z;
        }

        /// <summary>Two rows: how far <paramref name="x"/> is off the line through <paramref name="p"/> along <paramref name="own"/> (in the reference part).</summary>
        private static void OnLine(double[] r, ref int i, Vector3D x, Vector3D p, Vector3D own, PartPose pr)
        {
            Vector3D u = Square(own);
            // u and w are square to own and to each other, both of unit length for a non-zero own.
            Vector3D w = Vector3D.CrossProduct(Unit(own), u);
            r[i++] = Vector3D.DotProduct(x - p, pr.Direction(u));
            r[i++] = Vector3D.DotProduct(x - p, pr.Direction(w));
        }

        /// <summary>Two rows: how far <paramref name="e"/> leans off the direction <paramref name="own"/> (in the reference part).</summary>
        private static void Along(double[] r, ref int i, Vector3D e, Vector3D own, PartPose pr)
        {
            Vector3D u = Square(own);
            Vector3D w = Vector3D.CrossProduct(Unit(own), u);
            r[i++] = Vector3D.DotProduct(e, pr.Direction(u));
            r[i++] = Vector3D.DotProduct(e, pr.Direction(w));
        }

        private static MateSide PlacedSide(MateSide s, int partOffset, Rotation3 turn, Vector3D shift)
        {
            if (s.Part >= 0)
                return new MateSide { Part = s.Part + partOffset, Shape = s.Shape, Point = s.Point, Direction = s.Direction, Radius = s.Radius };
            return new MateSide { Part = s.Part, Shape = s.Shape, Point = turn.Apply(s.Point) + shift, Direction = turn.Apply(s.Direction), Radius = s.Radius };
        }

        private void PartsFromSides()
        {
            // Both sides on one part give one entry.
            Parts = new[] { A.Part, B.Part }.Distinct().ToArray();
        }

        private Mate Copy()
        {
            // The copy is shallow: a coupling's follower and leader are shared with the copy's
            // source.
            return (Mate)MemberwiseClone();
        }
    }
}
