/*
 * Captures a rig's structured state as a detached snapshot that can be compared by value. The
 * constructor reads each scalar setting straight from the rig and turns each collection into a
 * fresh list, wrapping every element in a nested state class that copies that element's fields.
 * Equals then compares those fields one by one and the lists in order, using each nested class's
 * own Equals. Two snapshots taken from the same rig are therefore equal only if nothing captured
 * has changed in between, including the order of bodies, joints, drives, groups, models and
 * cables.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyreNia.Model
{
    /// <summary>
    /// A read-only snapshot of a rig's whole structured state, held apart by reference and compared by value.
    /// </summary>
    public class ModelRigMemento : IEquatable<ModelRigMemento>
    {
        /// <summary>
        /// Every list is built with ToList, so a later change to the rig's own collections leaves
        /// this snapshot as it was, and none of the snapshot's lists is ever null.
        /// </summary>
        public ModelRigMemento(ModelRig rig)
        {
            ModelFile = rig.ModelFile;
            Units = rig.Units;
            LengthUnit = rig.LengthUnit;
            Up = rig.Up;
            // The part keys are copied in the rig's order, so hiding the same parts in another
            // order counts as a change.
            HiddenParts = rig.HiddenParts.ToList();
            // Each element is wrapped in its nested state class, which copies that element's
            // fields when the snapshot is taken.
            Bodies = rig.Bodies.Select(b => new BodyState(b)).ToList();
            Joints = rig.Joints.Select(j => new JointState(j)).ToList();
            UseMates = rig.UseMates;
            MateDrives = rig.MateDrives.Select(d => new MateDriveState(d)).ToList();
            PartGroups = rig.PartGroups.Select(g => new PartGroupState(g)).ToList();
            this.MateOverrides = rig.MateOverrides.Select(o => new MateOverrideState(o)).ToList();
            MatesFrom = rig.MatesFrom;
            Models = rig.Models.Select(m => new ModelState(m)).ToList();
            // A rig with no history and a rig with an empty history both give "", because
            // Fingerprint joins no turns into an empty string.
            AiHistory = rig.AiHistory != null ? rig.AiHistory.Fingerprint : "";
            Cables = rig.Cables.Select(c => new CableState(c)).ToList();
            // Sorted, so the order in which the names are read does not count as a change
            PartNames = rig.PartNames.Select(n => n.Key + "\u0001" + n.Name).OrderBy(n => n, StringComparer.Ordinal).ToList();
            GroupNames = rig.GroupNames.Select(n => n.Key + "\u0001" + n.Name).OrderBy(n => n, StringComparer.Ordinal).ToList();
            FirstName = rig.FirstName;
            Lengths = rig.Lengths;
        }
        public string FirstName { get; private set; }
        public RigLengths Lengths { get; private set; }
        /// <summary>The part names (part key and name)</summary>
        public List<string> PartNames { get; private set; }
        /// <summary>The groups' names (group key and name)</summary>
        public List<string> GroupNames { get; private set; }
        /// <summary>The cables: identity, name, radius, colour and anchors</summary>
        public List<CableState> Cables { get; private set; }
        /// <summary>A fingerprint of the assistant's history: each turn's request, summary and number</summary>
        public string AiHistory { get; private set; }
        public string ModelFile { get; private set; }
        public string MatesFrom { get; private set; }
        public ModelUnits Units { get; private set; }
        public ModelLengthUnit LengthUnit { get; private set; }
        public ModelUp Up { get; private set; }
        public List<string> HiddenParts { get; private set; }
        public List<BodyState> Bodies { get; private set; }
        public List<JointState> Joints { get; private set; }
        public bool UseMates { get; private set; }
        public List<MateDriveState> MateDrives { get; private set; }
        public List<PartGroupState> PartGroups { get; private set; }
        public List<MateOverrideState> MateOverrides { get; private set; }
        public List<ModelState> Models { get; private set; }

        /// <summary>
        /// Short-circuits at the first field that differs, and a null argument gives false. Lists
        /// are compared with SequenceEqual, so equal contents in another order are unequal.
        /// Elements are compared with the nested classes' Equals.
        /// </summary>
        public bool Equals(ModelRigMemento m)
        {
            return (m != null &&
                   String.Equals(this.ModelFile, m.ModelFile) &&
                   this.Units == m.Units &&
                   this.LengthUnit == m.LengthUnit &&
                   this.Up == m.Up &&
                   this.HiddenParts.SequenceEqual(m.HiddenParts) &&
                   this.Bodies.SequenceEqual(m.Bodies) &&
                   this.Joints.SequenceEqual(m.Joints) &&
                   this.UseMates == m.UseMates &&
                   this.MateDrives.SequenceEqual(m.MateDrives) &&
                   this.PartGroups.SequenceEqual(m.PartGroups) &&
                   this.MateOverrides.SequenceEqual(m.MateOverrides) &&
                   String.Equals(this.MatesFrom, m.MatesFrom) &&
                   this.Models.SequenceEqual(m.Models) &&
                   String.Equals(this.AiHistory, m.AiHistory) &&
                   this.Cables.SequenceEqual(m.Cables) &&
                   this.PartNames.SequenceEqual(m.PartNames) &&
                   this.GroupNames.SequenceEqual(m.GroupNames) &&
                   String.Equals(this.FirstName, m.FirstName) &&
                   this.Lengths == m.Lengths);
        }

        /// <summary>
        /// Null, the same instance and a differing runtime type are settled before the field
        /// comparison. Because of the GetType check, an instance of a derived type never equals a
        /// plain snapshot, even with identical contents.
        /// </summary>
        public override bool Equals(Object o)
        {
            if (o == null)
            {
                return false;
            }

            if (ReferenceEquals(this, o))
            {
                return true;
            }

            if (this.GetType() != o.GetType())
            {
                return false;
            }

            return Equals(o as ModelRigMemento);
        }

        /// <summary>
        /// Only ModelFile is hashed. Equal snapshots always share ModelFile, so equal objects share
        /// a hash. All snapshots of one file collide, and a null ModelFile hashes like "".
        /// </summary>
        public override int GetHashCode()
        {
            return (this.ModelFile ?? String.Empty).GetHashCode();
        }

        /// <summary>A cable's state -- identity, name, radius, colour and anchors</summary>
        public sealed class CableState : IEquatable<CableState>
        {
            /// <summary>
            /// A copy of one cable. Equality needs every field and every anchor, in order, to
            /// match.
            /// </summary>
            public CableState(RigCable c)
            {
                Id = c.Id;
                Name = c.Name;
                Radius = c.Radius;
                Colour = c.Colour;
                // The anchor list is copied, and its elements are compared with RigCableAnchor's
                // own Equals.
                Anchors = c.Anchors.ToList();
            }
            public Guid Id { get; private set; }
            public string Name { get; private set; }
            public double Radius { get; private set; }
            public int Colour { get; private set; }
            public List<RigCableAnchor> Anchors { get; private set; }

            public bool Equals(CableState m)
            {
                // Radius is compared with exact double equality, so even the smallest change in
                // radius counts.
                return m != null && Id == m.Id && Name == m.Name && Radius == m.Radius && Colour == m.Colour && Anchors.SequenceEqual(m.Anchors);
            }

            public override bool Equals(Object o)
            {
                return Equals(o as CableState);
            }

            public override int GetHashCode()
            {
                // Hashes by Id alone. Equal states share Id, so this agrees with Equals.
                return Id.GetHashCode();
            }
        }

        /// <summary>A body's state: its id, name and parts</summary>
        public sealed class BodyState : IEquatable<BodyState>
        {
            public BodyState(RigBody b)
            {
                Id = b.Id;
                Name = b.Name;
                // Part keys are copied in the body's order, and a reordering makes the states
                // unequal.
                Parts = b.Parts.ToList();
            }
            public Guid Id { get; private set; }
            public string Name { get; private set; }
            public List<string> Parts { get; private set; }

            public bool Equals(BodyState m)
            {
                return m != null && Id == m.Id && String.Equals(Name, m.Name) && Parts.SequenceEqual(m.Parts);
            }

            public override bool Equals(Object o)
            {
                return Equals(o as BodyState);
            }

            public override int GetHashCode()
            {
                return Id.GetHashCode();
            }
        }

        /// <summary>A joint's whole state -- identity, kind, bodies, and the kind's own fields; the drives by their axes and scales</summary>
        public sealed class JointState : IEquatable<JointState>
        {
            public JointState(RigJoint j)
            {
                Id = j.Id;
                Name = j.Name;
                Kind = j.Kind;
                ParentBody = j.ParentBody;
                ChildBody = j.ChildBody;
                // Each coordinate triple is packed into an array in x, y, z order, so
                // SequenceEqual compares all three at once.
                Origin = new double[] { j.OriginX, j.OriginY, j.OriginZ };
                Direction = new double[] { j.DirectionX, j.DirectionY, j.DirectionZ };
                AxisId = j.AxisId;
                Scale = j.Scale;
                Offset = j.Offset;
                Invert = j.Invert;
                Minimum = j.Minimum;
                Maximum = j.Maximum;
                // Each drive is reduced to an (AxisId, Scale) tuple. Tuple equality compares both
                // components, so a change to axis or scale, or to the drives' order, is seen, but
                // no other field of a drive is captured.
                Drives = j.Drives.Select(d => System.Tuple.Create(d.AxisId, d.Scale)).ToList();
                PickedPart = j.PickedPart;
                Passive = j.Passive;
                Type = j.Type;
                Second = new double[] { j.SecondX, j.SecondY, j.SecondZ };
                SecondOnParent = j.SecondOnParent;
                SecondPickedPart = j.SecondPickedPart;
                Centre = new double[] { j.CentreX, j.CentreY, j.CentreZ };
                Lead = j.Lead;
                FollowsJoint = j.FollowsJoint;
                FollowRatio = j.FollowRatio;
                Meaning = j.Meaning;
            }
            public Guid Id { get; private set; }
            public string Name { get; private set; }
            public RigJointKind Kind { get; private set; }
            public Guid ParentBody { get; private set; }
            public Guid ChildBody { get; private set; }
            public double[] Origin { get; private set; }
            public double[] Direction { get; private set; }
            public Guid AxisId { get; private set; }
            public double Scale { get; private set; }
            public double Offset { get; private set; }
            public bool Invert { get; private set; }
            /// <summary>
            /// The limits are nullable: in Equals, a missing limit equals only another missing
            /// limit.
            /// </summary>
            public double? Minimum { get; private set; }
            public double? Maximum { get; private set; }
            public List<Tuple<Guid, double>> Drives { get; private set; }
            public String PickedPart { get; private set; }
            public bool Passive { get; private set; }
            public RigJointType Type { get; private set; }
            public double[] Second { get; private set; }
            public bool SecondOnParent { get; private set; }
            public String SecondPickedPart { get; private set; }
            public double[] Centre { get; private set; }
            public double Lead { get; private set; }
            public Guid FollowsJoint { get; private set; }
            public double FollowRatio { get; private set; }
            public String Meaning { get; private set; }

            public bool Equals(JointState m)
            {
                // Every captured field takes part, and the arrays and drive list are compared
                // element by element in order.
                return (m != null &&
                    Id == m.Id &&
                    String.Equals(Name, m.Name) &&
                    Kind == m.Kind &&
                    ParentBody == m.ParentBody &&
                    ChildBody == m.ChildBody &&
                    Origin.SequenceEqual(m.Origin) &&
                    Direction.SequenceEqual(m.Direction) &&
                    AxisId == m.AxisId &&
                    Scale == m.Scale &&
                    Offset == m.Offset &&
                    Invert == m.Invert &&
                    Minimum == m.Minimum &&
                    Maximum == m.Maximum &&
                    Drives.SequenceEqual(m.Drives) &&
                    String.Equals(PickedPart, m.PickedPart) &&
                    Passive == m.Passive &&
                    Type == m.Type &&
                    Second.SequenceEqual(m.Second) &&
                    SecondOnParent == m.SecondOnParent &&
                    String.Equals(SecondPickedPart, m.SecondPickedPart) &&
                    Centre.SequenceEqual(m.Centre) &&
                    Lead == m.Lead &&
                    FollowsJoint == m.FollowsJoint &&
                    FollowRatio == m.FollowRatio &&
                    String.Equals(Meaning, m.Meaning));
            }

            public override bool Equals(Object o)
            {
                return Equals(o as JointState);
            }

            public override int GetHashCode()
            {
                // Hashes by Id, the first field Equals checks.
                return Id.GetHashCode();
            }
        }

        /// <summary>A mate drive's whole state, keyed by its mate</summary>
        public sealed class MateDriveState : IEquatable<MateDriveState>
        {
            public MateDriveState(MateDrive d)
            {
                MateKey = d.MateKey;
                AxisId = d.AxisId;
                Scale = d.Scale;
                Offset = d.Offset;
                Name = d.Name;
                // Drives are reduced to (AxisId, Scale) tuples, the same as in JointState.
                Drives = d.Drives.Select(r => System.Tuple.Create(r.AxisId, r.Scale)).ToList();
                Meaning = d.Meaning;
            }
            public String MateKey { get; private set; }
            public Guid AxisId { get; private set; }
            public double Scale { get; private set; }
            public double Offset { get; private set; }
            public String Name { get; private set; }
            public List<Tuple<Guid, double>> Drives { get; private set; }
            public String Meaning { get; private set; }

            public bool Equals(MateDriveState m)
            {
                return (m != null &&
                    String.Equals(MateKey, m.MateKey) &&
                    AxisId == m.AxisId &&
                    Scale == m.Scale &&
                    Offset == m.Offset &&
                    String.Equals(Name, m.Name) &&
                    Drives.SequenceEqual(m.Drives) &&
                    String.Equals(Meaning, m.Meaning));
            }

            public override bool Equals(Object o)
            {
                return Equals(o as MateDriveState);
            }

            public override int GetHashCode()
            {
                // Hashes by MateKey, with a null key hashed as "".
                return (MateKey ?? String.Empty).GetHashCode();
            }
        }

        /// <summary>An added model's whole definition, by number</summary>
        public sealed class ModelState : IEquatable<ModelState>
        {
            public ModelState(RigModel m)
            {
                Number = m.Number;
                Name = m.Name;
                File = m.File;
                LengthUnit = m.LengthUnit;
                Up = m.Up;
                // The place is six values in the order X, Y, Z, TurnX, TurnY, TurnZ, compared
                // together by SequenceEqual.
                Place = new double[] { m.X, m.Y, m.Z, m.TurnX, m.TurnY, m.TurnZ };
            }
            public Int32 Number { get; private set; }
            public String Name { get; private set; }
            public String File { get; private set; }
            public ModelLengthUnit LengthUnit { get; private set; }
            public ModelUp Up { get; private set; }
            public double[] Place { get; private set; }

            public bool Equals(ModelState m)
            {
                return (m != null &&
                    Number == m.Number &&
                    String.Equals(Name, m.Name) &&
                    String.Equals(File, m.File) &&
                    LengthUnit == m.LengthUnit &&
                    Up == m.Up &&
                    Place.SequenceEqual(m.Place));
            }

            public override bool Equals(Object o)
            {
                return Equals(o as ModelState);
            }

            public override int GetHashCode()
            {
                // The model's number serves directly as its hash.
                return Number;
            }
        }

        /// <summary>A part group's whole state</summary>
        public sealed class PartGroupState : IEquatable<PartGroupState>
        {
            public PartGroupState(RigPartGroup g)
            {
                Id = g.Id;
                Name = g.Name;
                // Part keys are copied in the group's order.
                Parts = g.Parts.ToList();
            }
            public Guid Id { get; private set; }
            public String Name { get; private set; }
            public List<String> Parts { get; private set; }

            public bool Equals(PartGroupState m)
            {
                return (m != null &&
                    Id == m.Id &&
                    String.Equals(Name, m.Name) &&
                    Parts.SequenceEqual(m.Parts));
            }

            public override bool Equals(Object o)
            {
                return Equals(o as PartGroupState);
            }

            public override int GetHashCode()
            {
                return Id.GetHashCode();
            }
        }

        /// <summary>A mate override's whole state</summary>
        public sealed class MateOverrideState : IEquatable<MateOverrideState>
        {
            public MateOverrideState(MateOverride o)
            {
                MateKey = o.MateKey;
                Type = o.Type;
                WasLimit = o.WasLimit;
                Off = o.Off;
                Minimum = o.Minimum;
                Maximum = o.Maximum;
                Value = o.Value;
                Flip = o.Flip;
                ByBuild = o.ByBuild;
            }
            public String MateKey { get; private set; }
            public Int32 Type { get; private set; }
            public bool WasLimit { get; private set; }
            public bool Off { get; private set; }
            public double? Minimum { get; private set; }
            public double? Maximum { get; private set; }
            public double? Value { get; private set; }
            public bool Flip { get; private set; }
            public bool ByBuild { get; private set; }

            public bool Equals(MateOverrideState m)
            {
                // The nullable Minimum, Maximum and Value match only when both sides are null or
                // both hold the same value.
                return (m != null &&
                    String.Equals(MateKey, m.MateKey) &&
                    Type == m.Type &&
                    WasLimit == m.WasLimit &&
                    Off == m.Off &&
                    Minimum == m.Minimum &&
                    Maximum == m.Maximum &&
                    Value == m.Value &&
                    Flip == m.Flip &&
                    ByBuild == m.ByBuild);
            }

            public override bool Equals(Object o)
            {
                return Equals(o as MateOverrideState);
            }

            public override int GetHashCode()
            {
                // Hashes by MateKey, with a null key hashed as "".
                return (MateKey ?? String.Empty).GetHashCode();
            }
        }
    }
}
