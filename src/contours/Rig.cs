using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Serialization;
using GalaSoft.MvvmLight;

namespace CyreNia.Model
{
    /// <summary>
    /// One body of a mechanism.  Holds the parts fixed relative to it.
    /// `Id` is the body's own identity and `Name` what the screen calls it.
    /// </summary>
    [DataContract(Name = "CyreNiaRigBodyV1", Namespace = "")]
    public class RigBody : ObservableObject
    {
        /// <summary>
        /// Reading a body without "id" fails rather than giving an empty identity. The serializer
        /// does not run the constructor, so a body that is read in keeps its stored id, not a fresh
        /// one.
        /// </summary>
        [DataMember(Name = "id", IsRequired = true)] private Guid id;
        [DataMember(Name = "n", IsRequired = false)] private string name;
        [DataMember(Name = "p", IsRequired = false)] private ObservableCollection<string> parts;

        public RigBody(string name = null)
        {
            id = Guid.NewGuid();
            // A null name is stored as empty. The getter still guards, because a body read without
            // "n" leaves the field null.
            this.name = name ?? string.Empty;
        }

        public Guid Id { get { return id; } }

        public string Name
        {
            get { return name ?? string.Empty; }
            set { Set(ref name, value, "Name"); }
        }

        /// <summary>
        /// Prefixed part names the body owns.  New bodies start empty.
        /// </summary>
        public ObservableCollection<string> Parts
        {
            // The list is created on first read, since a body read without "p" has none. After
            // that, every caller gets the same live collection.
            get { return parts ?? (parts = new ObservableCollection<string>()); }
        }

        public override string ToString() { return Name; }
    }

    /// <summary>
    /// A part's key paired with the name it is shown by.
    /// </summary>
    [DataContract(Name = "CyreNiaRigPartNameV1", Namespace = "")]
    public sealed class RigPartName
    {
        [DataMember(Name = "k", IsRequired = false)] private string key;
        [DataMember(Name = "n", IsRequired = false)] private string name;

        public RigPartName(string key, string name)
        {
            this.key = key ?? string.Empty;
            this.name = name ?? string.Empty;
        }

        /// <summary>
        /// Nothing changes these after construction. The getters still map null to empty, because a
        /// read name may lack "k" or "n".
        /// </summary>
        public string Key { get { return key ?? string.Empty; } }
        public string Name { get { return name ?? string.Empty; } }
    }

    /// <summary>
    /// A named group of rig parts; membership is stored as the group's own
    /// part set.
    /// </summary>
    [DataContract(Name = "CyreNiaRigPartGroupV1", Namespace = "")]
    public class RigPartGroup : ObservableObject
    {
        [DataMember(Name = "id", IsRequired = true)] private Guid id;
        [DataMember(Name = "n", IsRequired = false)] private string name;
        [DataMember(Name = "p", IsRequired = false)] private ObservableCollection<string> parts;

        public RigPartGroup(string name = null)
        {
            id = Guid.NewGuid();
            this.name = name ?? string.Empty;
        }

        public Guid Id { get { return id; } }

        public string Name
        {
            get { return name ?? string.Empty; }
            set { Set(ref name, value, "Name"); }
        }

        public ObservableCollection<string> Parts
        {
            // The list is created on first read, as for RigBody.Parts, since a group read without
            // "p" has none.
            get { return parts ?? (parts = new ObservableCollection<string>()); }
        }

        public override string ToString() { return Name; }
    }

    /// <summary>
    /// A joint between a parent and a child body: where it sits, which way
    /// its freedom acts, and which axes drive its value.
    /// </summary>
    [DataContract(Name = "CyreNiaRigJointV1", Namespace = "")]
    public class RigJoint : ObservableObject, IAxisDriven
    {
        /// <summary>
        /// A field missing from a read joint keeps what SetDefaults gives it, or else its type's
        /// zero. Scale, directionZ, secondX and followRatio default to 1.
        /// </summary>
        [DataMember(Name = "id", IsRequired = true)] private Guid id;
        [DataMember(Name = "n", IsRequired = false)] private string name;
        [DataMember(Name = "k", IsRequired = false)] private RigJointKind kind;
        [DataMember(Name = "pb", IsRequired = false)] private Guid parentBody;
        [DataMember(Name = "cb", IsRequired = false)] private Guid childBody;
        [DataMember(Name = "ox", IsRequired = false)] private double originX;
        [DataMember(Name = "oy", IsRequired = false)] private double originY;
        [DataMember(Name = "oz", IsRequired = false)] private double originZ;
        [DataMember(Name = "dx", IsRequired = false)] private double directionX;
        [DataMember(Name = "dy", IsRequired = false)] private double directionY;
        [DataMember(Name = "dz", IsRequired = false)] private double directionZ;
        [DataMember(Name = "a", IsRequired = false)] private Guid axisId;
        [DataMember(Name = "s", IsRequired = false)] private double scale;
        [DataMember(Name = "of", IsRequired = false)] private double offset;
        [DataMember(Name = "inv", IsRequired = false)] private bool invert;
        [DataMember(Name = "min", IsRequired = false)] private double? minimum;
        [DataMember(Name = "max", IsRequired = false)] private double? maximum;
        [DataMember(Name = "dr", IsRequired = false)] private ObservableCollection<RigDrive> drives;
        [DataMember(Name = "pp", IsRequired = false)] private string pickedPart;
        [DataMember(Name = "pv", IsRequired = false)] private bool passive;
        /// <summary>
        /// The type is stored as an int so that 0 can mean "the plain type of the kind". Read it
        /// through Type, which ignores numbers that do not fit.
        /// </summary>
        [DataMember(Name = "t", IsRequired = false)] private int type;
        [DataMember(Name = "sx", IsRequired = false)] private double secondX;
        [DataMember(Name = "sy", IsRequired = false)] private double secondY;
        [DataMember(Name = "sz", IsRequired = false)] private double secondZ;
        // Which body the second point is carried by.
        [DataMember(Name = "so", IsRequired = false)] private bool secondOnParent;
        [DataMember(Name = "spp", IsRequired = false)] private string secondPickedPart;
        [DataMember(Name = "cx", IsRequired = false)] private double centreX;
        [DataMember(Name = "cy", IsRequired = false)] private double centreY;
        [DataMember(Name = "cz", IsRequired = false)] private double centreZ;
        [DataMember(Name = "ld", IsRequired = false)] private double lead;

        // A joint whose value follows another joint's: `followsJoint` is the
        // id of the followed joint and `followRatio` the multiplier.
        [DataMember(Name = "fj", IsRequired = false)] private Guid followsJoint;
        [DataMember(Name = "fr", IsRequired = false)] private double followRatio;

        /// <summary>
        /// Why this joint is here, in words.  Not written when empty.
        /// </summary>
        [DataMember(Name = "mn", IsRequired = false, EmitDefaultValue = false)]
        private string meaning;
        /// <summary>
        /// This flag is not serialized, so it starts false on a joint that is read in. The first
        /// access to Drives then hooks the loaded drives.
        /// </summary>
        bool drivesWatched;

        public RigJoint(string name = null)
        {
            id = Guid.NewGuid();
            this.name = name ?? string.Empty;
            SetDefaults();
        }

        /// <summary>
        /// Defaults the fields a model written without them never sent.
        /// `followRatio`'s is meaningful: a default read as zero would make
        /// a follower follow nothing, silently.
        /// </summary>
        [OnDeserializing]
        private void OnDeserializing(StreamingContext context) { SetDefaults(); }

        /// <summary>
        /// On read this runs before the serializer fills the fields, so any value present in the
        /// stream overwrites it. The direction defaults to (0, 0, 1) and the second point to (1, 0,
        /// 0).
        /// </summary>
        private void SetDefaults()
        {
            scale = 1;
            directionZ = 1;
            secondX = 1;
            followRatio = 1;
        }

        /// <summary>
        /// The joint's own identity - what angle and distance are keyed by.
        /// </summary>
        public Guid Id { get { return id; } }

        /// <summary>What the joint is called on the screen.</summary>
        public string Name
        {
            get { return name ?? string.Empty; }
            set { Set(ref name, value, "Name"); }
        }

        /// <summary>
        /// The freedom the joint leaves: rotate, slide or ball.
        /// </summary>
        public RigJointKind Kind
        {
            get { return kind; }
            set
            {
                // Set returns false when the kind is unchanged, so nothing below runs in that
                // case.
                if (Set(ref kind, value, "Kind"))
                {
                    // A stored type that no longer fits the kind is dropped.
                    if (type != 0 && KindOf((RigJointType)type) != value)
                        Set(ref type, 0, "Type");
                    // This is raised even when the stored type stays 0, because what 0 reads as
                    // depends on the kind. It is Revolute under Rotate, Prismatic under Slide and
                    // Ball under Ball.
                    RaisePropertyChanged("Type");
                }
            }
        }

        /// <summary>
        /// What the joint qualifies its kind to be.  0 is stored when nothing
        /// has been qualified: the joint is then the plain rotation, slide or
        /// ball of its kind.
        /// </summary>
        public RigJointType Type
        {
            get
            {
                // A stored number outside 1..12, or one whose kind differs from the joint's, is
                // ignored. In that case the plain type of the kind is returned below.
                if (type >= 1
                    && type <= 12
                    && KindOf((RigJointType)type) == kind)
                    return (RigJointType)type;
                return kind == RigJointKind.Slide ? RigJointType.Prismatic
                    : kind == RigJointKind.Ball ? RigJointType.Ball
                    : RigJointType.Revolute;
            }
            set
            {
                // Plain types are stored as 0. Choosing Revolute on a Rotate joint therefore
                // leaves the joint the same as one never qualified.
                var resets = value == RigJointType.Revolute
                    || value == RigJointType.Prismatic
                    || value == RigJointType.Ball;
                Set(ref type, resets ? 0 : (int)value, "Type");
                // This writes the kind field directly, so Kind's setter, which drops mismatched
                // types, does not run. Afterwards Kind equals KindOf(Type).
                if (kind != KindOf(value)) Set(ref kind, KindOf(value), "Kind");
            }
        }

        /// <summary>The kind each type belongs to.</summary>
        public static RigJointKind KindOf(RigJointType t)
        {
            // Any type not listed here, including Revolute, PinSlot, ArcSlot and Fixed, counts as
            // Rotate.
            switch (t)
            {
                case RigJointType.Ball:
                case RigJointType.BallInSlot:
                case RigJointType.BallOnPlane:
                case RigJointType.Universal:
                case RigJointType.Planar: return RigJointKind.Ball;
                case RigJointType.Prismatic:
                case RigJointType.Cylindrical:
                case RigJointType.Screw: return RigJointKind.Slide;
                default: return RigJointKind.Rotate;
            }
        }

        /// <summary>The two bodies the joint connects.</summary>
        public Guid ParentBody { get { return parentBody; } set { Set(ref parentBody, value, "ParentBody"); } }
        public Guid ChildBody { get { return childBody; } set { Set(ref childBody, value, "ChildBody"); } }

        /// <summary>
        /// The joint's point, and the way the freedom acts.
        /// </summary>
        public double OriginX { get { return originX; } set { Set(ref originX, value, "OriginX"); } }
        public double OriginY { get { return originY; } set { Set(ref originY, value, "OriginY"); } }
        public double OriginZ { get { return originZ; } set { Set(ref originZ, value, "OriginZ"); } }
        public double DirectionX { get { return directionX; } set { Set(ref directionX, value, "DirectionX"); } }
        public double DirectionY { get { return directionY; } set { Set(ref directionY, value, "DirectionY"); } }
        public double DirectionZ { get { return directionZ; } set { Set(ref directionZ, value, "DirectionZ"); } }

        /// <summary>
        /// What the value is a function of, and how:
        /// `value = offset + (invert ? -1 : +1) * scale * a`, then clamped to
        /// `Minimum`/`Maximum` where they are set.
        /// </summary>
        public Guid AxisId { get { return axisId; } set { Set(ref axisId, value, "AxisId"); } }
        public double Scale { get { return scale; } set { Set(ref scale, value, "Scale"); } }
        public double Offset { get { return offset; } set { Set(ref offset, value, "Offset"); } }
        public bool Invert { get { return invert; } set { Set(ref invert, value, "Invert"); } }
        public double? Minimum { get { return minimum; } set { Set(ref minimum, value, "Minimum"); } }
        public double? Maximum { get { return maximum; } set { Set(ref maximum, value, "Maximum"); } }

        /// <summary>The user's explicit choice to make this joint passive.</summary>
        public bool Passive { get { return passive; } set { Set(ref passive, value, "Passive"); } }

        /// <summary>
        /// Counted passive: the explicit choice, or a type that is always
        /// passive - unless the joint follows another one.
        /// </summary>
        public bool IsPassive { get { return !IsFollowing && (passive || AlwaysPassive); } }

        /// <summary>
        /// Whether this type is passive by nature: every type other than a
        /// revolute, prismatic, cylindrical or screw joint.
        /// </summary>
        public bool AlwaysPassive
        {
            get
            {
                // This goes through Type, so an unqualified Ball joint is always passive and an
                // unqualified Rotate or Slide joint is not. Following overrides this in IsPassive.
                var tt = Type;
                return tt != RigJointType.Revolute && tt != RigJointType.Prismatic
                    && tt != RigJointType.Cylindrical && tt != RigJointType.Screw;
            }
        }

        /// <summary>
        /// Each check compares the effective Type, so a stored number that no longer fits the kind
        /// reads false.
        /// </summary>
        public bool IsPinSlot { get { return Type == RigJointType.PinSlot; } }
        public bool IsBallInSlot { get { return Type == RigJointType.BallInSlot; } }
        public bool IsBallOnPlane { get { return Type == RigJointType.BallOnPlane; } }
        public bool IsCylindrical { get { return Type == RigJointType.Cylindrical; } }
        public bool IsScrew { get { return Type == RigJointType.Screw; } }
        public bool IsUniversal { get { return Type == RigJointType.Universal; } }
        public bool IsPlanar { get { return Type == RigJointType.Planar; } }
        public bool IsArcSlot { get { return Type == RigJointType.ArcSlot; } }
        public bool IsFixed { get { return Type == RigJointType.Fixed; } }

        /// <summary>
        /// Pin or ball in a slot: the types with a slot line.
        /// </summary>
        public bool HasSlot
        {
            get { return IsPinSlot || IsBallInSlot; }
        }

        /// <summary>
        /// A slot, a plane or an arc slot: the types with a side.
        /// </summary>
        public bool HasSide
        {
            get { return HasSlot || IsBallOnPlane || IsArcSlot; }
        }

        /// <summary>
        /// Whether the type has a value of its own.
        /// </summary>
        public bool HasValue
        {
            get
            {
                // Types without a value can never be followers, because IsFollowing requires this.
                // A FollowsJoint left set on such a joint is ignored.
                switch (Type)
                {
                    case RigJointType.Ball: case RigJointType.BallOnPlane:
                    case RigJointType.Universal: case RigJointType.Planar: case RigJointType.Fixed: return false;
                    default: return true;
                }
            }
        }

        /// <summary>
        /// Whether the value is an angle rather than a distance.
        /// </summary>
        public bool ValueIsAngle
        {
            // Only Revolute and ArcSlot are angles. Every other valued type, PinSlot and Screw
            // included, is a distance.
            get { return Type == RigJointType.Revolute || Type == RigJointType.ArcSlot; }
        }

        /// <summary>
        /// The second point of the joint - the slot of a slot joint, the side
        /// a ball on a plane rests on.
        /// </summary>
        public double SecondX { get { return secondX; } set { Set(ref secondX, value, "SecondX"); } }
        public double SecondY { get { return secondY; } set { Set(ref secondY, value, "SecondY"); } }
        public double SecondZ { get { return secondZ; } set { Set(ref secondZ, value, "SecondZ"); } }

        /// <summary>Which body the second point is carried by.</summary>
        public bool SecondOnParent
        {
            get { return secondOnParent; }
            set { Set(ref secondOnParent, value, "SecondOnParent"); }
        }

        public string SecondPickedPart
        {
            // A second part never set, or read as missing, reads as empty.
            get { return secondPickedPart ?? string.Empty; }
            set { Set(ref secondPickedPart, value, "SecondPickedPart"); }
        }

        public void PlaceSecond(double dx, double dy, double dz)
        {
            // There are three separate notifications here. A listener reacting to SecondX still
            // sees the old Y and Z.
            SecondX = dx; SecondY = dy; SecondZ = dz;
        }

        /// <summary>
        /// Reverses the second point.
        /// </summary>
        public void FlipSecond() { PlaceSecond(-secondX, -secondY, -secondZ); }

        /// <summary>
        /// A ball's centre.
        /// </summary>
        public double CentreX { get { return centreX; } set { Set(ref centreX, value, "CentreX"); } }
        public double CentreY { get { return centreY; } set { Set(ref centreY, value, "CentreY"); } }
        public double CentreZ { get { return centreZ; } set { Set(ref centreZ, value, "CentreZ"); } }

        public void PlaceCentre(double x, double y, double z)
        {
            CentreX = x; CentreY = y; CentreZ = z;
        }

        /// <summary>
        /// A screw's lead per turn.
        /// </summary>
        public double Lead { get { return lead; } set { Set(ref lead, value, "Lead"); } }

        /// <summary>
        /// The joint whose value this joint follows.  Empty when this joint
        /// is not a follower.
        /// </summary>
        public Guid FollowsJoint { get { return followsJoint; } set { Set(ref followsJoint, value, "FollowsJoint"); } }

        /// <summary>The multiplier of that correspondence.</summary>
        public double FollowRatio { get { return followRatio; } set { Set(ref followRatio, value, "FollowRatio"); } }

        /// <summary>
        /// Why this joint is here, as words.  Blank text is stored as
        /// nothing, other text trimmed.
        /// </summary>
        public string Meaning
        {
            get { return meaning ?? string.Empty; }
            // Whitespace-only text becomes null, so EmitDefaultValue leaves it out of the written
            // model. The getter turns it back into empty.
            set { Set(ref meaning, string.IsNullOrWhiteSpace(value) ? null : value.Trim(), "Meaning"); }
        }

        /// <summary>
        /// Whether this joint follows another one: it names one and its type
        /// has a value to follow with.
        /// </summary>
        public bool IsFollowing { get { return followsJoint != Guid.Empty && HasValue; } }

        /// <summary>
        /// The further axes driving this one, each scaled and summed into the
        /// value before the map is applied.
        /// </summary>
        public ObservableCollection<RigDrive> Drives
        {
            get
            {
                // The collection is created on first read, since a joint read without "dr" has
                // none.
                if (drives == null) drives = new ObservableCollection<RigDrive>();
                // This hooks the collection and the drives already in it once per instance. Drives
                // added later are hooked in Drives_CollectionChanged.
                if (!drivesWatched)
                {
                    drivesWatched = true;
                    drives.CollectionChanged += Drives_CollectionChanged;
                    foreach (var drive in drives) drive.PropertyChanged += Drive_PropertyChanged;
                }
                return drives;
            }
        }

        void Drives_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Unhooking removed drives stops a drive moved elsewhere from still raising Drives
            // here.
            if (e.OldItems != null)
                foreach (RigDrive drive in e.OldItems) drive.PropertyChanged -= Drive_PropertyChanged;
            if (e.NewItems != null)
                foreach (RigDrive drive in e.NewItems) drive.PropertyChanged += Drive_PropertyChanged;
            // Any add, remove or edit of a drive surfaces as a change of Drives.
            RaisePropertyChanged("Drives");
        }

        void Drive_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            RaisePropertyChanged("Drives");
        }

        /// <summary>
        /// Every axis that can move the value - the own axis and the drives,
        /// each once.
        /// </summary>
        public IEnumerable<Guid> DriveAxes()
        {
            // The own axis comes first, then the drives in order. Guid.Empty is skipped and a
            // repeated axis is yielded once: axis A with drives A and B yields A, B.
            var seen = new HashSet<Guid>();
            if (axisId != Guid.Empty && seen.Add(axisId)) yield return axisId;
            foreach (var drive in Drives)
                if (drive.AxisId != Guid.Empty && seen.Add(drive.AxisId)) yield return drive.AxisId;
        }

        /// <summary>
        /// The prefixed part name the joint was picked on.
        /// </summary>
        public string PickedPart { get { return pickedPart ?? string.Empty; } set { Set(ref pickedPart, value, "PickedPart"); } }
        /// <summary>
        /// Places the joint's point and direction.
        /// </summary>
        public void Place(double ox, double oy, double oz, double dx, double dy, double dz)
        {
            OriginX = ox; OriginY = oy; OriginZ = oz;
            DirectionX = dx; DirectionY = dy; DirectionZ = dz;
        }

        /// <summary>
        /// Reverses the joint's direction.
        /// </summary>
        public void Flip() { Place(originX, originY, originZ, -directionX, -directionY, -directionZ); }

        /// <summary>
        /// The value from one axis position: mapped, inverted if asked, then
        /// clamped to the bounds.
        /// </summary>
        public double ValueAt(double axisPosition)
        {
            // This overload ignores Drives. For example, offset 2, scale 0.5, inverted, position
            // 10 gives 2 - 5 = -3, and with Minimum 0 that becomes 0.
            return Limited(offset + (invert ? -1 : 1) * scale * axisPosition);
        }

        /// <summary>
        /// The value with the drives added before the map; an axis with no
        /// position counts zero.
        /// </summary>
        public double ValueAt(Func<Guid, double?> positionOf)
        {
            var sum = 0.0;
            // Scale applies to the own axis only. Each drive uses its own scale, and the inversion
            // applies to the whole sum. For example, scale 2 at 3 plus a drive of 0.5 at 4 sums to
            // 8; with offset 1 that gives 9, or 1 - 8 = -7 when inverted.
            if (axisId != Guid.Empty) sum += scale * (positionOf(axisId) ?? 0.0);
            foreach (var drive in Drives)
                if (drive.AxisId != Guid.Empty) sum += drive.Scale * (positionOf(drive.AxisId) ?? 0.0);
            return Limited(offset + (invert ? -1 : 1) * sum);
        }

        /// <summary>
        /// Clamps a value to the bounds that are set.
        /// </summary>
        double Limited(double v)
        {
            // Minimum is applied before Maximum, so if Minimum exceeds Maximum every value ends at
            // Maximum. With bounds 5 and 3, a value of 0 becomes 5 and then 3.
            if (minimum.HasValue && v < minimum.Value) v = minimum.Value;
            if (maximum.HasValue && v > maximum.Value) v = maximum.Value;
            return v;
        }

        public override string ToString() { return Name; }
    }

    /// <summary>
    /// One axis driving a joint: `axisId × scale` summed into the joint's
    /// relation.
    /// </summary>
    [DataContract(Name = "CyreNiaRigDriveV1", Namespace = "")]
    public class RigDrive : ObservableObject
    {
        [DataMember(Name = "a", IsRequired = false)] private Guid axisId;
        [DataMember(Name = "s", IsRequired = false)] private double scale;

        /// <summary>
        /// New drives get a unit scale. OnDeserializing does the same for drives that are read in,
        /// since the constructor does not run then.
        /// </summary>
        public RigDrive() { scale = 1; }

        // A drive stored without a scale is the unit drive.
        [OnDeserializing]
        private void OnDeserializing(StreamingContext context) { scale = 1; }

        public Guid AxisId { get { return axisId; } set { Set(ref axisId, value, "AxisId"); } }
        public double Scale { get { return scale; } set { Set(ref scale, value, "Scale"); } }
    }

    /// <summary>
    /// An axis driving a mate: `mate value = offset + scale × axis position`,
    /// with the further drives summed in.
    /// </summary>
    [DataContract(Name = "CyreNiaMateDriveV1", Namespace = "")]
    public class MateDrive : ObservableObject, IAxisDriven
    {
        [DataMember(Name = "m", IsRequired = false)] private string mateKey;
        [DataMember(Name = "a", IsRequired = false)] private Guid axisId;
        [DataMember(Name = "s", IsRequired = false)] private double scale;
        [DataMember(Name = "of", IsRequired = false)] private double offset;
        /// <summary>
        /// The name shown for the driven value.
        /// </summary>
        [DataMember(Name = "n", IsRequired = false)] private string name;
        /// <summary>
        /// Further axes adding their own scaled reading.
        /// </summary>
        [DataMember(Name = "dr", IsRequired = false)] private ObservableCollection<RigDrive> drives;
        /// <summary>
        /// What the axis stands for, as words.  Not written when empty.
        /// </summary>
        [DataMember(Name = "mn", IsRequired = false, EmitDefaultValue = false)] private string meaning;
        bool drivesWatched;

        public MateDrive(string mateKey = null)
        {
            // A null key is kept as null, and MateKey reads it as empty.
            this.mateKey = mateKey;
            scale = 1;
        }

        /// <summary>
        /// A mate drive read without "s" keeps scale 1, as a new one does.
        /// </summary>
        [OnDeserializing]
        private void OnDeserializing(StreamingContext context) { scale = 1; }

        public string MateKey { get { return mateKey ?? string.Empty; } set { Set(ref mateKey, value, "MateKey"); } }
        public Guid AxisId { get { return axisId; } set { Set(ref axisId, value, "AxisId"); } }
        public double Scale { get { return scale; } set { Set(ref scale, value, "Scale"); } }
        public double Offset { get { return offset; } set { Set(ref offset, value, "Offset"); } }
        /// <summary>
        /// The name shown for the driven value; empty when none is given.
        /// </summary>
        public string Name { get { return name ?? string.Empty; } set { Set(ref name, value, "Name"); } }

        public string Meaning
        {
            get { return meaning ?? string.Empty; }
            // Blank text becomes null and is left out when written, as in RigJoint.Meaning.
            set { Set(ref meaning, string.IsNullOrWhiteSpace(value) ? null : value.Trim(), "Meaning"); }
        }

        /// <summary>
        /// The further axes with a say in this mate's value.
        /// </summary>
        public ObservableCollection<RigDrive> Drives
        {
            get
            {
                // The collection is created on first read, since a mate drive read without "dr"
                // has none.
                if (drives == null) drives = new ObservableCollection<RigDrive>();
                if (!drivesWatched)
                {
                    drivesWatched = true;
                    drives.CollectionChanged += Drives_CollectionChanged;
                    foreach (var drive in drives) drive.PropertyChanged += Drive_PropertyChanged;
                }
                return drives;
            }
        }

        void Drives_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
                foreach (RigDrive drive in e.OldItems) drive.PropertyChanged -= Drive_PropertyChanged;
            if (e.NewItems != null)
                foreach (RigDrive drive in e.NewItems) drive.PropertyChanged += Drive_PropertyChanged;
            RaisePropertyChanged("Drives");
        }

        void Drive_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            RaisePropertyChanged("Drives");
        }

        /// <summary>
        /// This uses the same order and de-duplication as RigJoint.DriveAxes.
        /// </summary>
        public IEnumerable<Guid> DriveAxes()
        {
            var seen = new HashSet<Guid>();
            if (axisId != Guid.Empty && seen.Add(axisId)) yield return axisId;
            foreach (var drive in Drives)
                if (drive.AxisId != Guid.Empty && seen.Add(drive.AxisId)) yield return drive.AxisId;
        }

        /// <summary>
        /// The mate's value from the driver's position.
        /// </summary>
        public double ValueAt(double axisPosition)
        {
            // Unlike a joint, there is no inversion and no bounds here, and the drives are not
            // counted. For example, offset 1, scale 2, position 3 gives 7.
            return offset + scale * axisPosition;
        }

        /// <summary>
        /// The mate's value from every axis's position; an axis with no
        /// position counts zero.
        /// </summary>
        public double ValueAt(Func<Guid, double?> positionOf)
        {
            var sum = 0.0;
            // Each drive uses its own scale. For example, offset 1, own scale 2 at 3 and a drive
            // of 0.5 at 4 give 1 + 6 + 2 = 9.
            if (axisId != Guid.Empty) sum += scale * (positionOf(axisId) ?? 0.0);
            foreach (var drive in Drives)
                if (drive.AxisId != Guid.Empty) sum += drive.Scale * (positionOf(drive.AxisId) ?? 0.0);
            return offset + sum;
        }
    }

    /// <summary>
    /// What is kept of one mate the user changed: its type, whether it was a
    /// limit, and the overrides applied to it.
    /// </summary>
    [DataContract(Name = "CyreNiaMateOverrideV1", Namespace = "")]
    public class MateOverride : ObservableObject
    {
        [DataMember(Name = "m", IsRequired = false)] private string mateKey;
        [DataMember(Name = "ty", IsRequired = false)] private int type;
        [DataMember(Name = "lm", IsRequired = false)] private bool wasLimit;
        [DataMember(Name = "off", IsRequired = false)] private bool off;
        [DataMember(Name = "min", IsRequired = false)] private double? minimum;
        [DataMember(Name = "max", IsRequired = false)] private double? maximum;
        [DataMember(Name = "v", IsRequired = false)] private double? valueOverride;
        [DataMember(Name = "fl", IsRequired = false)] private bool flip;
        /// <summary>
        /// Not written when false, so a missing flag reads as set by the user.
        /// </summary>
        [DataMember(Name = "bb", IsRequired = false, EmitDefaultValue = false)] private bool byBuild;

        /// <summary>
        /// Type and wasLimit record the mate as found. Off, bounds, value and flip start unset, so
        /// a new override is empty.
        /// </summary>
        public MateOverride(string mateKey = null, int type = 0, bool wasLimit = false)
        {
            this.mateKey = mateKey;
            this.type = type;
            this.wasLimit = wasLimit;
        }

        public string MateKey { get { return mateKey ?? string.Empty; } set { Set(ref mateKey, value, "MateKey"); } }
        public int Type { get { return type; } set { Set(ref type, value, "Type"); } }
        public bool WasLimit { get { return wasLimit; } set { Set(ref wasLimit, value, "WasLimit"); } }
        public bool Off { get { return off; } set { Set(ref off, value, "Off"); } }
        public double? Minimum { get { return minimum; } set { Set(ref minimum, value, "Minimum"); } }
        public double? Maximum { get { return maximum; } set { Set(ref maximum, value, "Maximum"); } }
        public double? Value { get { return valueOverride; } set { Set(ref valueOverride, value, "Value"); } }
        /// <summary>
        /// Whether this mate is applied flipped.
        /// </summary>
        public bool Flip { get { return flip; } set { Set(ref flip, value, "Flip"); } }
        /// <summary>
        /// These bounds were put here by the build rather than chosen by the
        /// user.
        /// </summary>
        public bool ByBuild { get { return byBuild; } set { Set(ref byBuild, value, "ByBuild"); } }
        /// <summary>
        /// Nothing said about this mate at all: not off, not flipped, and no
        /// bounds or value set.
        /// </summary>
        public bool IsEmpty
        {
            // Type, WasLimit and ByBuild are not counted, so an override holding only those is
            // empty.
            get { return !off && !flip && !minimum.HasValue && !maximum.HasValue && !valueOverride.HasValue; }
        }
    }
}
