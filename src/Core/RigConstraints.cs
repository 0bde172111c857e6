using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Media3D;
using CyreNia.Model;

namespace CyreNia;

/// <summary>
/// The rig re-stated as constraints: what is fixed, what each body is welded from, and what
/// every joint between bodies allows, in the <see cref="MateSet"/> vocabulary the solver
/// already speaks.
/// </summary>
public sealed class RigConstraints
{
    /// <summary>
    /// Collections start empty so Build only has to fill them.
    /// </summary>
    private RigConstraints()
    {
        Meshes = new List<IList<string>>();
        BodyUnits = new Dictionary<Guid, int>();
        Free = new HashSet<string>();
    }

    /// <summary>The constraint system: one unit per fixed or jointed body, with its joints as mates.</summary>
    public MateSet Set { get; private set; }

    /// <summary>
    /// The parts of the rig's own model making up each unit — welded ones merge, so the mesh
    /// panel can count what the rig actually holds together.
    /// </summary>
    public IList<IList<string>> Meshes { get; private set; }

    /// <summary>Which unit each of the rig's bodies became, by body id.</summary>
    public IDictionary<Guid, int> BodyUnits { get; private set; }

    /// <summary>The mates that are inspection only — no motor drives them.</summary>
    public ICollection<string> Free { get; private set; }

    /// <summary>The mate key a joint's constraint is solved under.</summary>
    public static string JointKey(Guid jointId) => "joint:" + jointId.ToString("N");

    /// <param name="rig">The rig.</param>
    /// <param name="scene">The rig's own model, for where a part belongs and how large it is.</param>
    /// <param name="unitsToMm">How many millimetres a unit of <paramref name="scene"/> is.</param>
    /// <param name="mates">
    /// The whole model's constraint system, when the joins were computed on it rather than on
    /// the rig's own model — then a joint can be defined between the named items a user joined,
    /// and the rig is solved on exactly the constraints they drew.
    /// </param>
    /// <param name="mateMeshes">Which of <paramref name="mates"/>' parts are the rig's own.</param>
    public static RigConstraints Build(
        ModelRig rig,
        ModelScene scene, double unitsToMm,
        MateSet mates,
        IDictionary<int, string> mateMeshes)
    {
        var r = new RigConstraints();
        var parts = new List<MatePart>();
        var mats = new List<Mate>();

        // Which of the mates' parts are the rig's, and which unit each mates part becomes: a
        // rigid assembly's members decide together, and a body's own parts do too.
        var partCount = mates == null ? 0 : mates.Parts.Count;
        var unitOf = new Dictionary<string, int>();
        if (mates != null && mateMeshes != null)
            foreach (var kv in mateMeshes) unitOf[kv.Value] = kv.Key;

        // Union-find: every part starts as its own root.
        var root = Enumerable.Range(0, partCount).ToArray();
        Func<int, int> find = null;
        // Declared first so the lambda can call itself. The assignment flattens each path it
        // walks.
        find = x => root[x] == x ? x : root[x] = find(root[x]);

        var ground = new HashSet<int>();
        if (mates != null)
        {
            var firstOf = new Dictionary<string, int>(); // each rigid assembly's first member
            for (var i = 0; i < partCount; i++)
            {
                var rigid = mates.Parts[i].Rigid;
                if (string.IsNullOrEmpty(rigid)) continue;
                // Later members of an assembly join the first one's set.
                if (firstOf.TryGetValue(rigid, out var j)) root[find(i)] = find(j);
                else firstOf[rigid] = i;
            }

            // A weld is a join preserved through the transfer: two parts a rigid body, driven
            // as one — not a finding about them. A weld to the background makes them ground.
            foreach (var w in mates.Welds)
            {
                // An index past this set's parts belongs to the other model and is skipped.
                if (w.A >= partCount || w.B >= partCount) continue; // welded onto the other model
                // A negative side is the background, so Max picks the real part.
                if (w.A >= 0 && w.B >= 0) root[find(w.A)] = find(w.B);
                else ground.Add(Math.Max(w.A, w.B));
            }
        }

        // The mates' parts that belong to one body merge into one unit too.
        foreach (var body in rig.Bodies)
        {
            // The body's first part found in the mates anchors the rest.
            var unit = -1;
            foreach (var part in body.Parts)
                if (unitOf.TryGetValue(part, out var i))
                {
                    if (unit < 0) unit = i;
                    else root[find(i)] = find(unit);
                }
        }

        var unitsOf = new int[partCount];
        var firstOf2 = new List<int>();
        for (var i = 0; i < partCount; i++)
        {
            // Only roots make units, numbered in the order of their part index. The root's pose
            // becomes the unit's frame.
            if (find(i) != i) continue;
            unitsOf[i] = parts.Count;
            firstOf2.Add(i);
            var m = mates.Parts[i];
            parts.Add(new MatePart { Name = m.Name, File = m.File, Ground = m.Ground, Visible = m.Visible, Exported = m.Exported, Centre = m.Centre });
            r.Meshes.Add(new List<string>());
        }
        var members = new List<List<int>>();
        for (var i = 0; i < parts.Count; i++) members.Add(new List<int>());
        for (var i = 0; i < partCount; i++)
        {
            var u = unitsOf[find(i)];
            // From here unitsOf maps any part, not only roots, to its unit.
            unitsOf[i] = u;
            members[u].Add(i);
            if (mateMeshes != null && mateMeshes.TryGetValue(i, out var file)) r.Meshes[u].Add(file);
        }
        for (var i = 0; i < members.Count; i++)
        {
            if (members[i].Count < 2) continue;
            var part = parts[i];
            // The unit copied the first member's pose, so that member's frame is the unit's.
            var pose = part.Exported;
            // Two or more merge: the unit's centre is the mean of its members' centres, each
            // carried into the first member's frame.
            var sum = new Vector3D();
            foreach (var p in members[i])
            {
                var m = mates.Parts[p];
                if (m.Ground) part.Ground = true;
                if (m.Visible) part.Visible = true;
                // Member centre to the common frame, then by the inverse of the lead's pose into
                // the lead's frame.
                sum += pose.R.ApplyTransposed(m.Exported.Point(m.Centre) - pose.T);
            }
            // Members at (0,0,0) and (10,0,0) in the lead's frame give a centre of (5,0,0).
            part.Centre = sum / members[i].Count;
        }

        // A unit takes the name of its members' rigid assembly, and is ground if any member
        // is welded to the background.
        for (var i = 0; i < members.Count; i++)
        {
            // The first member, in part order, that has an assembly name.
            var rigid = members[i].Select(p => mates.Parts[p].Rigid).FirstOrDefault(r2 => !string.IsNullOrEmpty(r2));
            if (rigid != null) parts[i].Name = rigid;
            if (members[i].Any(ground.Contains)) parts[i].Ground = true;
        }

        // The rig's own scale; a rig with no geometry at all still needs one to set limits by.
        var bounds = scene != null ? scene.Bounds : Rect3D.Empty;
        // Largest side of the bounds in mm. A 2×5×3 box at 10 mm per unit gives 50.
        var lengthMm = bounds.IsEmpty ? 100d :
            Math.Max(bounds.SizeX, Math.Max(bounds.SizeY, bounds.SizeZ)) * unitsToMm;

        // Each body becomes the unit its parts were merged into, or a new one of its own.
        foreach (var body in rig.Bodies)
        {
            // A body takes the unit of its first part found in the mates.
            var unit = -1;
            foreach (var part in body.Parts)
                if (unitOf.TryGetValue(part, out var i)) { unit = unitsOf[i]; break; }

            // A body with no mates part gets a new unit at the identity pose, placed by Middle.
            if (unit < 0)
            {
                unit = parts.Count;
                parts.Add(new MatePart
                {
                    Name = body.Name, Visible = true,
                    Exported = PartPose.Identity,
                    Centre = Middle(rig, body, scene, unitsToMm)
                });
                r.Meshes.Add(new List<string>());
            }
            else
                parts[unit].Name = body.Name;

            foreach (var part in body.Parts)
                if (!unitOf.ContainsKey(part) && !r.Meshes[unit].Contains(part)) r.Meshes[unit].Add(part);
            r.BodyUnits[body.Id] = unit;
        }

        if (mates != null)
            foreach (var m in mates.Mates)
            {
                var remapA = Remap(m.A, mates, unitsOf, firstOf2, out var turnA);
                var remapB = Remap(m.B, mates, unitsOf, firstOf2, out var turnB);
                // A mate whose two sides merged into one unit constrains nothing between units,
                // and is dropped.
                if (remapA.Part != remapB.Part)
                    mats.Add(remapA.Part == m.A.Part && remapB.Part == m.B.Part && firstOf2.Count == partCount
                        ? m // no part moved on or off another, and nothing merged: the same mate
                        : m.Remapped(remapA, remapB, turnA));
            }

        // A joint's mate. A joint whose child body is no unit, or that joins a unit to itself,
        // draws none.
        var jointMates = new Dictionary<Guid, Mate>();
        foreach (var j in rig.Joints)
        {
            // A child body with no unit has nothing to move.
            if (!r.BodyUnits.TryGetValue(j.ChildBody, out var child)) continue;
            // No parent, or one with no unit, means the background, -1.
            var parent = j.ParentBody != Guid.Empty && r.BodyUnits.TryGetValue(j.ParentBody, out var p) ? p : -1;
            if (parent == child) continue;

            var mate = JointMate(parts, j, parent, child, lengthMm);
            if (mate == null) continue; // a joint with no axis to be free about
            mats.Add(mate);
            jointMates[j.Id] = mate;

            // The limits of passive and following joints are inspected, not driven.
            if (mate.IsLimit && (j.IsPassive || j.IsFollowing)) r.Free.Add(mate.Key);
        }

        // A following joint is coupled to the joint it follows, when both have limit mates
        // and the following does not loop back on itself.
        foreach (var j in rig.Joints.Where(j => j.IsFollowing))
        {
            // `follower` is the joint named by j.FollowsJoint, the one j follows.
            var follower = rig.Joint(j.FollowsJoint);
            if (follower == null || !jointMates.TryGetValue(j.Id, out var f)
                || !jointMates.TryGetValue(follower.Id, out var l)
                || !f.IsLimit || !l.IsLimit
                || rig.WouldLoop(j, follower.Id)) continue;

            // An angular joint's degrees are taken into radians; a prismatic one's millimetres
            // stay as they are.
            var fromDeg = j.ValueIsAngle ? Math.PI / 180d : 1d;
            // When both joints are angular the factors cancel: a ratio of 2 stays 2, and an offset
            // of 30 becomes about 0.524.
            var toDeg = follower.ValueIsAngle ? Math.PI / 180d : 1d;
            mats.Add(Mate.Coupling(CouplingKey(j.Id), j.Name, f, l,
                j.FollowRatio * fromDeg / toDeg, j.Offset * fromDeg));
        }

        r.Set = MateSet.Of(parts, mats, mates);
        return r;
    }

    public static string CouplingKey(Guid jointId) => "couple:" + jointId.ToString("N");

    /// <summary>
    /// A joint as a mate, in the body each of its parts welded into. `child` is the part that
    /// moves, and is what the joint's own values measure.
    /// </summary>
    private static Mate JointMate(List<MatePart> parts, RigJoint j, int parent, int child, double modelMm)
    {
        var origin = new Vector3D(j.OriginX, j.OriginY, j.OriginZ);
        // Part -1, the background, sits at the identity pose.
        var parentPose = parent < 0 ? PartPose.Identity : parts[parent].Exported;
        var childPose = parts[child].Exported;
        var key = JointKey(j.Id);

        // A ball joint: a shared point with no direction of its own.
        if (j.Type == RigJointType.Ball)
            return Mate.Ball(key, j.Name, j.Id,
                new MateSide { Part = parent, Shape = MateShape.Point, Point = parentPose.R.ApplyTransposed(origin - parentPose.T) },
                new MateSide { Part = child, Shape = MateShape.Point, Point = childPose.R.ApplyTransposed(origin - childPose.T) });

        // Sided joints read their own axes, so they branch off before the direction check below.
        if (j.HasSide) return SidedMate(parts, j, parent, child, origin, modelMm);

        var direction = new Vector3D(j.DirectionX, j.DirectionY, j.DirectionZ);
        // A fixed joint without a direction takes Z, since any axis serves. Other types without
        // one produce no mate.
        if (direction.Length < 1e-12 && j.Type == RigJointType.Fixed) direction = new Vector3D(0, 0, 1); // a welded-shut pair has no axis
        if (direction.Length < 1e-12) return null;
        direction.Normalize();

        var pLine = new MateSide
        {
            Part = parent, Shape = MateShape.Line,
            Point = parentPose.R.ApplyTransposed(origin - parentPose.T),
            Direction = parentPose.R.ApplyTransposed(direction)
        };
        var cLine = new MateSide
        {
            Part = child, Shape = MateShape.Line,
            Point = childPose.R.ApplyTransposed(origin - childPose.T),
            Direction = childPose.R.ApplyTransposed(direction)
        };

        // A direction square to the axis, fixing the turn about it.
        var square = Square(direction);

        switch (j.Type)
        {
            // Two axes meeting at the origin: the parent's along the first, the child's along
            // the second.
            case RigJointType.Universal:
                var second = new Vector3D(j.SecondX, j.SecondY, j.SecondZ);
                // A universal joint without a second axis produces no mate.
                if (second.Length < 1e-12) return null;
                second.Normalize();

                pLine.Shape = MateShape.Point; cLine.Shape = MateShape.Point;
                cLine.Direction = childPose.R.ApplyTransposed(second);
                // The cosine between the two axes: 0 when they are square to each other.
                return Mate.Universal(key, j.Name, j.Id, pLine, cLine, Vector3D.DotProduct(direction, second));

            // A plane on either side, through the origin and about the joint's axis.
            case RigJointType.Planar:
                pLine.Shape = MateShape.Plane; cLine.Shape = MateShape.Plane;
                return Mate.Planar(key, j.Name, j.Id, pLine, cLine);
        }

        // Limits as written: an angle's degrees into radians, a length's millimetres as they are.
        var rad = j.ValueIsAngle;
        var scale = rad ? Math.PI / 180 : 1;
        // A missing limit leaves that side unbounded.
        var low = j.Minimum.HasValue ? j.Minimum.Value * scale : double.NegativeInfinity;
        var high = j.Maximum.HasValue ? j.Maximum.Value * scale : double.PositiveInfinity;

        // A fixed joint is welded shut; a prismatic one slides along its axis; a cylindrical
        // one slides and turns; a screw does both with the motion bound into turns.
        switch (j.Type)
        {
            case RigJointType.Fixed:
                return Mate.Fixed(key, j.Name, j.Id, pLine, cLine,
                    parentPose.R.ApplyTransposed(square), childPose.R.ApplyTransposed(square));

            case RigJointType.Cylindrical:
            case RigJointType.Screw:
                return Mate.Cylinder(key, j.Name, j.Id, pLine, cLine,
                    parentPose.R.ApplyTransposed(square), childPose.R.ApplyTransposed(square),
                    j.Type == RigJointType.Screw ? j.Lead : double.NaN, low, high, modelMm / 2);
        }
        // Linear joints are passed half the model's largest side, for example 50 for a 100 mm
        // model.
        return Mate.Joint(key, j.Name, j.Id, rad, pLine, cLine,
            parentPose.R.ApplyTransposed(square), childPose.R.ApplyTransposed(square),
            low, high, rad ? 1.7453292519943295 : modelMm / 2);
    }

    /// <summary>
    /// A joint with a chosen side: which part holds the second element decides which side each
    /// element is on. `child` is the part that moves; the two must differ.
    /// </summary>
    private static Mate SidedMate(List<MatePart> parts, RigJoint j, int parent, int child, Vector3D o, double modelMm)
    {
        // An arc slot: a circle about the joint's centre on one part, and a line through the
        // origin on the other, both along the joint's axis.
        if (j.IsArcSlot)
        {
            // SecondOnParent decides which part carries the circle.
            var p = j.SecondOnParent ? parent : child; // the part the second element is on
            var q = j.SecondOnParent ? child : parent; // the other one
            var pPose = p < 0 ? PartPose.Identity : parts[p].Exported;
            var qPose = q < 0 ? PartPose.Identity : parts[q].Exported;
            var key = JointKey(j.Id);
            var arcAxis = new Vector3D(j.DirectionX, j.DirectionY, j.DirectionZ);
            if (arcAxis.Length < 1e-12) return null;
            arcAxis.Normalize();
            var centre = new Vector3D(j.CentreX, j.CentreY, j.CentreZ);
            var from = o - centre;
            // Projected onto the plane square to the axis. With centre (0,0,0), origin (3,0,4) and
            // axis Z, this gives (3,0,0) and a radius of 3.
            from -= Vector3D.DotProduct(from, arcAxis) * arcAxis;
            var radius = from.Length;
            // An origin on the axis itself leaves no circle to follow.
            if (radius < 1e-6) return null;
            from.Normalize();
            // Arc limits are always read as degrees.
            var arcLow = j.Minimum.HasValue ? j.Minimum.Value * Math.PI / 180d : double.NegativeInfinity;
            var arcHigh = j.Maximum.HasValue ? j.Maximum.Value * Math.PI / 180d : double.PositiveInfinity;
            return Mate.Arc(key, j.Name, j.Id,
                new MateSide { Part = p, Shape = MateShape.Circle, Point = pPose.R.ApplyTransposed(centre - pPose.T), Direction = pPose.R.ApplyTransposed(arcAxis) },
                new MateSide { Part = q, Shape = MateShape.Line, Point = qPose.R.ApplyTransposed(o - qPose.T), Direction = qPose.R.ApplyTransposed(arcAxis) },
                pPose.R.ApplyTransposed(from), radius, arcLow, arcHigh);
        }

        var secondChild = j.SecondOnParent ? parent : child;
        var secondParent = j.SecondOnParent ? child : parent;
        var secondPose = secondChild < 0 ? PartPose.Identity : parts[secondChild].Exported;
        var primaryPose = secondParent < 0 ? PartPose.Identity : parts[secondParent].Exported;
        var jointKey = JointKey(j.Id);

        var secondAxis = new Vector3D(j.SecondX, j.SecondY, j.SecondZ);
        if (secondAxis.Length < 1e-12) return null;
        secondAxis.Normalize();
        var secondKind = new MateSide
        {
            Part = secondChild, Shape = j.IsBallOnPlane ? MateShape.Plane : MateShape.Line,
            Point = secondPose.R.ApplyTransposed(o - secondPose.T),
            Direction = secondPose.R.ApplyTransposed(secondAxis)
        };

        // A point on a plane: the plane on the second element's part, the point on the other.
        if (j.IsBallOnPlane)
            return Mate.BallOnPlane(jointKey, j.Name, j.Id, secondKind,
                new MateSide { Part = secondParent, Shape = MateShape.Point, Point = primaryPose.R.ApplyTransposed(o - primaryPose.T) });

        // Only a pin slot's direction has to be a true axis.
        var axis = new Vector3D(j.DirectionX, j.DirectionY, j.DirectionZ);
        // For any other slot the direction is left as given, possibly zero, and not normalised.
        if (j.IsPinSlot)
        {
            if (axis.Length < 1e-12) return null;
            axis.Normalize();
        }
        var primary = new MateSide
        {
            Part = secondParent, Shape = j.IsPinSlot ? MateShape.Line : MateShape.Point,
            Point = primaryPose.R.ApplyTransposed(o - primaryPose.T),
            Direction = primaryPose.R.ApplyTransposed(axis)
        };

        // Slot limits are used as written, with no angle conversion.
        var low = j.Minimum ?? double.NegativeInfinity;
        var high = j.Maximum ?? double.PositiveInfinity;
        return Mate.Slot(jointKey, j.Name, j.Id, j.IsPinSlot, secondKind, primary,
            secondPose.R.ApplyTransposed(axis), low, high, modelMm / 2);
    }

    /// <summary>
    /// A mate side re-expressed in the unit its part merged into, with the turn from the
    /// part's frame into the unit's.
    /// </summary>
    private static MateSide Remap(MateSide s, MateSet mates, int[] unitOf, List<int> firstOf, out Rotation3 turn)
    {
        turn = Rotation3.Identity;
        // The turn stays identity.
        if (s.Part < 0) return s; // the other model's side
        var unit = unitOf[s.Part];
        var first = firstOf[unit];
        // The first member's frame is the unit's, so only the part number changes.
        if (first == s.Part) return new MateSide { Part = unit, Shape = s.Shape, Point = s.Point, Direction = s.Direction, Radius = s.Radius };

        var part = mates.Parts[s.Part].Exported;
        var lead = mates.Parts[first].Exported;
        // The turn from the part's frame into the lead's.
        turn = lead.R.Transposed() * part.R;
        return new MateSide
        {
            Part = unit, Shape = s.Shape,
            Point = lead.R.ApplyTransposed(part.Point(s.Point) - lead.T),
            Direction = turn.Apply(s.Direction),
            Radius = s.Radius
        };
    }

    /// <summary>A unit direction square to the given one.</summary>
    private static Vector3D Square(Vector3D d)
    {
        // Crossing with X fails when d lies near X (|d.X| ≥ 0.9), so Y is used there instead. For
        // d = (1,0,0) the result is (0,0,1).
        var side = Vector3D.CrossProduct(d, Math.Abs(d.X) < 0.9 ? new Vector3D(1, 0, 0) : new Vector3D(0, 1, 0));
        side.Normalize();
        return side;
    }

    /// <summary>
    /// Where a body sits, for reporting: the middle of its own parts, or else the origin of the
    /// joint that moves it. A body with nothing to place is reported at the origin.
    /// </summary>
    private static Vector3D Middle(ModelRig rig, RigBody body, ModelScene scene, double unitsToMm)
    {
        var bounds = Rect3D.Empty;
        if (scene != null)
            foreach (var p in scene.Parts)
                if (body.Parts.Contains(p.Key) && !p.Bounds.IsEmpty) bounds.Union(p.Bounds);

        if (!bounds.IsEmpty)
            return new Vector3D(bounds.X + bounds.SizeX / 2, bounds.Y + bounds.SizeY / 2, bounds.Z + bounds.SizeZ / 2) * unitsToMm;

        var joint = rig.JointMoving(body.Id);
        // The joint origin is returned as stored, without unitsToMm. With no moving joint the
        // result is the zero vector.
        return joint == null ? default : new Vector3D(joint.OriginX, joint.OriginY, joint.OriginZ);
    }
}
