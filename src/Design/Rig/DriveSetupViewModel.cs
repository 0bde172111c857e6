/*
 * Builds the rows a rig editor binds to: drive rows that read and write a drive's axis and scale,
 * a joint's editable view, part-visibility rows, and named choices for pickers. Each row wraps a
 * model object and reads it live on every get, so the model stays the one store. Setters write
 * straight into that model and mostly raise no change notice. Each row's Refresh re-raises its
 * properties so the view re-reads after the owner changes the model. Shown and stored values cross
 * only through the owner's ShownLength/StoredLength or the setup's Out/In calls.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using CyreNia.Model;

namespace CyreNia.ViewModel
{
    /// <summary>
    /// One drive in the list: the first, or a combining one.
    /// </summary>
    public sealed class DriveRow : ObservableObject
    {
        /// <summary>
        /// Supplies the rig, the shared axis list and the axis unit and name lookups that the row's
        /// getters read.
        /// </summary>
        private readonly ModelViewModel owner;
        /// <summary>
        /// The setup this row belongs to. It gives IsJoint, Key, Target, Unit and the Out/In
        /// conversions, and it carries out RemoveDrive.
        /// </summary>
        private readonly DriveSetupViewModel parent;
        /// <summary>
        /// Null for the first row, which then reads and writes the setup's own target instead.
        /// Every property below branches on this first.
        /// </summary>
        private readonly RigDrive drive;

        /// <summary>
        /// Only the setup builds rows. The command is made once here, so a binding always sees the
        /// same instance.
        /// </summary>
        internal DriveRow(ModelViewModel owner, DriveSetupViewModel parent, RigDrive drive)
        {
            this.owner = owner;
            this.parent = parent;
            this.drive = drive;
            RemoveCommand = new RelayCommand(Remove);
        }

        /// <summary>
        /// The drive the thing has from the start: there is nothing to remove.
        /// </summary>
        public bool IsFirst => drive == null;

        /// <summary>
        /// Takes the drive off, keeping the rest as they are.
        /// </summary>
        public RelayCommand RemoveCommand { get; }

        /// <summary>
        /// Returns the owner's collection itself, so every row's dropdown lists the same axes and
        /// follows changes made to that one collection.
        /// </summary>
        public ObservableCollection<ModelChoice> AxisChoices => owner.AxisChoices;

        /// <summary>The axis the drive is of.</summary>
        public Guid AxisId
        {
            // A combining drive answers for itself. The first row has no drive object and must
            // find what the setup drives.
            get
            {
                if (drive != null)
                    return drive.AxisId;
                // Outside a joint with a rig, the first row's axis comes from the rig's mate drive
                // for the setup's Key. In a joint, or with no rig, it comes from Target. Either
                // can be null, which reads as Guid.Empty.
                IAxisDriven driven = !parent.IsJoint && owner.Rig != null
                    ? owner.Rig.MateDrive(parent.Key) : parent.Target;
                return driven == null ? Guid.Empty : driven.AxisId;
            }
            set
            {
                // Comparing with the getter, not a field, skips the write whenever the shown axis
                // already matches, including one read through the mate drive.
                if (value == AxisId)
                    return;
                // A combining drive takes the value itself. The first row writes only to Target,
                // so with a null Target the value is dropped. No notice is raised here; Refresh
                // does that.
                if (drive != null)
                    drive.AxisId = value;
                else if (parent.Target != null)
                    parent.Target.AxisId = value;
            }
        }

        /// <summary>The scale in the unit asked for.</summary>
        public double Scale
        {
            // Every branch passes the stored scale through parent.Out. A first row with nothing
            // driven shows Out of 1.
            get
            {
                if (drive != null)
                    return parent.Out(drive.Scale);
                IAxisDriven driven = !parent.IsJoint && owner.Rig != null
                    ? owner.Rig.MateDrive(parent.Key) : parent.Target;
                return parent.Out(driven != null ? driven.Scale : 1);
            }
            set
            {
                // Within 1e-12 of the shown value counts as unchanged. A value that drifts only in
                // its last bits through Out and In is therefore not written back.
                if (Math.Abs(value - Scale) < 1e-12)
                    return;
                // Converted once to the stored form before either branch writes it. As with
                // AxisId, a first row with a null Target keeps nothing.
                double stored = parent.In(value);
                if (drive != null)
                    drive.Scale = stored;
                else if (parent.Target != null)
                    parent.Target.Scale = stored;
            }
        }

        /// <summary>
        /// Reads as, for example, "mm per ° of Spindle" when parent.Unit is "mm" and the axis has
        /// unit "°" and that name. An empty unit becomes "unit", and Guid.Empty becomes "the axis".
        /// </summary>
        public string Helper
        {
            get
            {
                // AxisUnit is asked even for Guid.Empty, and its result's Length is read. AxisName
                // is asked only for a real id.
                string unit = owner.AxisUnit(AxisId);
                return $"{parent.Unit} per {(unit.Length > 0 ? unit : "unit")} of " +
                    $"{(AxisId != Guid.Empty ? owner.AxisName(AxisId) : "the axis")}";
            }
        }

        /// <summary>
        /// The setup removes the row and its drive; the row only hands itself over.
        /// </summary>
        private void Remove() => parent.RemoveDrive(this);

        /// <summary>
        /// Re-reads everything: what the axes draw by can have changed.
        /// </summary>
        public void Refresh()
        {
            // All three getters read through drive, parent and owner rather than fields. Raising
            // the names makes the bindings call them again after the axes change.
            RaisePropertyChanged(nameof(AxisId));
            RaisePropertyChanged(nameof(Scale));
            RaisePropertyChanged(nameof(Helper));
        }
    }

    /// <summary>
    /// A joint type, its radio button's label and the helper telling the kind of
    /// driver the joint takes.
    /// </summary>
    public sealed class JointTypeChoice
    {
        /// <summary>
        /// Internal, so only this assembly builds the table. Each value is set once here; the
        /// private setters are not used elsewhere in the file.
        /// </summary>
        internal JointTypeChoice(RigJointType type, string name, string line, string icon)
        {
            Type = type;
            Name = name;
            Line = line;
            Icon = icon;
        }

        public RigJointType Type { get; private set; }
        public string Name { get; private set; }
        public string Line { get; private set; }

        /// <summary>
        /// The joint's glyph in the model's tree, a Material Design icon.
        /// </summary>
        public string Icon { get; private set; }

        /// <summary>
        /// Returning Name lets a control that shows the object without a template display the
        /// label.
        /// </summary>
        public override string ToString() => Name;
    }

    /// <summary>
    /// A joint of the model, in the unit asked for.
    /// </summary>
    public sealed class JointViewModel : ObservableObject
    {
        /// <summary>
        /// owner and body must be set, and ParentChoices made, before RefreshParents runs. It reads
        /// IsExtra, which needs owner and body, and it fills ParentChoices.
        /// </summary>
        public JointViewModel(ModelViewModel owner, RigJoint joint, RigBody body)
        {
            this.owner = owner;
            this.body = body;
            Joint = joint;
            ParentChoices = new System.Collections.ObjectModel.ObservableCollection<ModelChoice>();
            FlipCommand = new RelayCommand(Flip);
            PickAxisCommand = new RelayCommand(PickAxis);
            PickSecondCommand = new RelayCommand(PickSecond);
            FlipSecondCommand = new RelayCommand(FlipSecond);
            RefreshParents();
        }

        /// <summary>
        /// All reads and writes go to this model joint. It is set only here.
        /// </summary>
        public RigJoint Joint { get; private set; }

        /// <summary>
        /// Reverses the axis: a revolute turns, or a prismatic slides, the other
        /// way as positive.
        /// </summary>
        public RelayCommand FlipCommand { get; private set; }

        /// <summary>
        /// Points the joint's axis from the part clicked.
        /// </summary>
        public RelayCommand PickAxisCommand { get; private set; }

        /// <summary>
        /// Points the joint's second axis, or its slot's direction, from the part
        /// clicked, as the axis's button points the first.
        /// </summary>
        public RelayCommand PickSecondCommand { get; private set; }

        /// <summary>
        /// Reverses the slot's direction: which way along it counts as positive.
        /// </summary>
        public RelayCommand FlipSecondCommand { get; private set; }

        /// <summary>The joint types, with their labels and glyphs.</summary>
        public static readonly JointTypeChoice[] TypeChoices =
        {
            new JointTypeChoice(RigJointType.Revolute, "Revolute", "turns about an axis", "RotateRight"),
            new JointTypeChoice(RigJointType.Prismatic, "Prismatic", "slides along an axis", "ArrowExpandHorizontal"),
            new JointTypeChoice(RigJointType.Cylindrical, "Cylindrical", "turns and slides on one axis", "AxisArrow"),
            new JointTypeChoice(RigJointType.Screw, "Screw", "turns and slides, tied by its lead", "ScrewLag"),
            new JointTypeChoice(RigJointType.Ball, "Ball", "turns every way about a point", "RotateOrbit"),
            new JointTypeChoice(RigJointType.Universal, "Universal", "two crossed axes (a cardan)", "Rotate3d"),
            new JointTypeChoice(RigJointType.Planar, "Planar", "slides in a plane, turns about its normal", "ArrowAll"),
            new JointTypeChoice(RigJointType.PinSlot, "Pin slot", "a pin in a straight slot", "PinOutline"),
            new JointTypeChoice(RigJointType.ArcSlot, "Arc slot", "a pin in a circular slot", "RotateLeftVariant"),
            new JointTypeChoice(RigJointType.BallInSlot, "Ball in slot", "a ball sliding along a line", "ArrowLeftRightBold"),
            new JointTypeChoice(RigJointType.BallOnPlane, "Ball on plane", "a ball sliding in a plane", "ArrowDecisionOutline"),
            new JointTypeChoice(RigJointType.Fixed, "Fixed", "held where the file puts it", "Pin"),
        };

        /// <summary>The glyph of a joint type, in the model's tree.</summary>
        public static string IconFor(RigJointType type)
        {
            // Linear scan of the table. A type missing from it gets "VectorLink".
            foreach (JointTypeChoice choice in TypeChoices)
                if (choice.Type == type)
                    return choice.Icon;
            return "VectorLink";
        }

        /// <summary>
        /// The setter goes through owner.SetJointType rather than writing Joint.Type, so the owner
        /// carries out the type change. No notice is raised here.
        /// </summary>
        public RigJointType SelectedType
        {
            get => Joint.Type;
            set => owner.SetJointType(Joint, value);
        }

        /// <summary>
        /// Setting false is ignored. When a radio button is unchecked because another was chosen,
        /// only the newly checked one calls SetJointType.
        /// </summary>
        public bool IsRevolute
        {
            get => Joint.Type == RigJointType.Revolute;
            set { if (value) owner.SetJointType(Joint, RigJointType.Revolute); }
        }

        public bool IsPrismatic
        {
            get => Joint.Type == RigJointType.Prismatic;
            set { if (value) owner.SetJointType(Joint, RigJointType.Prismatic); }
        }

        public bool IsBall
        {
            get => Joint.Type == RigJointType.Ball;
            set { if (value) owner.SetJointType(Joint, RigJointType.Ball); }
        }

        /// <summary>
        /// The getter uses the joint's own IsPinSlot test, while the setter always picks
        /// RigJointType.PinSlot. The same pattern holds for the two ball rows below.
        /// </summary>
        public bool IsPinSlot
        {
            get => Joint.IsPinSlot;
            set { if (value) owner.SetJointType(Joint, RigJointType.PinSlot); }
        }

        public bool IsBallInSlot
        {
            get => Joint.IsBallInSlot;
            set { if (value) owner.SetJointType(Joint, RigJointType.BallInSlot); }
        }

        public bool IsBallOnPlane
        {
            get => Joint.IsBallOnPlane;
            set { if (value) owner.SetJointType(Joint, RigJointType.BallOnPlane); }
        }

        /// <summary>
        /// The three ball types are placed by a centre point, not a line. AxisText, AxisCaption,
        /// PickText, PickToolTip and OriginHelper all test this before any other case.
        /// </summary>
        private bool IsCentre => Joint.Type == RigJointType.Ball || Joint.IsBallInSlot || Joint.IsBallOnPlane;

        /// <summary>A ball has no direction of its own: the linkage places it.</summary>
        public bool HasDirection => !IsCentre;

        /// <summary>
        /// A fixed joint has no axis of its own: the direction row is emptied.
        /// </summary>
        public bool HasAxis => !Joint.IsFixed;

        /// <summary>
        /// A planar or a ball on a plane slides: there is nothing to reverse.
        /// </summary>
        public bool CanFlip =>
            Joint.Type == RigJointType.Revolute || Joint.Type == RigJointType.Prismatic ||
            Joint.Type == RigJointType.Cylindrical || Joint.Type == RigJointType.Screw;

        /// <summary>
        /// The label comes from the table. A type not in it falls back to the enum's own name.
        /// </summary>
        public string TypeName
        {
            get
            {
                RigJointType type = Joint.Type;
                foreach (JointTypeChoice choice in TypeChoices)
                    if (choice.Type == type)
                        return choice.Name;
                return type.ToString();
            }
        }

        /// <summary>
        /// What the type is and the kind of driver it takes.
        /// </summary>
        public string TypeHelper
        {
            get
            {
                // Revolute and Prismatic fall to default and get an empty string, which
                // HasTypeHelper and JointHelp read as no helper.
                switch (Joint.Type)
                {
                    case RigJointType.Cylindrical:
                        return "Turns and slides on one axis, as a rod in a bore or a cylinder's rod with rod ends. Its value is the slide.";
                    case RigJointType.Screw:
                        return "Turns and slides on one axis, the slide tied to the turn by the lead: a lead screw's nut, a part that rises as it turns. Its value is the slide.";
                    case RigJointType.Universal:
                        return "Two crossed axes meeting at a point (a cardan): the first on the parent, the second on this body. Always passive. The cross goes with whichever body it is in; for an exact cross, make it a body on two revolutes.";
                    case RigJointType.Planar:
                        return "Slides anywhere in a plane and turns about its normal, as a puck on a plate. Always passive.";
                    case RigJointType.PinSlot:
                        return "A pin on one body in a straight slot on the other: the pin turns about its axis and slides along the slot. Always passive.";
                    case RigJointType.ArcSlot:
                        return "A pin on one body in a circular slot on the other: the pin turns about its axis and goes round the arc. Always passive.";
                    case RigJointType.BallInSlot:
                        return "A ball whose centre slides along a line, as in a groove or on a rail. Turns freely every way. Always passive.";
                    case RigJointType.BallOnPlane:
                        return "A ball whose centre slides anywhere in a plane, as on a flat. Turns freely every way. Always passive.";
                    case RigJointType.Ball:
                        return "Turns freely every way about its centre. Always passive: the linkage places it, so no axis drives it.";
                    case RigJointType.Fixed:
                        return "Holds the body to its parent, or the ground, where the file puts it: a body that never moves, or parts that move with another body. No axis drives it.";
                    default:
                        return string.Empty;
                }
            }
        }

        /// <summary>
        /// False for a revolute or a prismatic, whose helper says nothing.
        /// </summary>
        public bool HasTypeHelper => TypeHelper.Length > 0;

        /// <summary>
        /// A screw ties the asked axis's turn to the slide along it.
        /// </summary>
        public bool IsScrew => Joint.IsScrew;

        /// <summary>
        /// The screw's lead, in the asked unit per turn.
        /// </summary>
        public double Lead
        {
            // The getter shows the stored lead through ShownLength; the setter stores through
            // StoredLength. No notice is raised; Refresh re-reads Lead and the texts that depend
            // on it.
            get => owner.ShownLength(Joint.Lead);
            set => Joint.Lead = owner.StoredLength(value);
        }

        /// <summary>
        /// The lead's unit: the length's, over a turn's.
        /// </summary>
        public string LeadUnit => $"{owner.LengthUnitText} per turn";

        /// <summary>
        /// Only an exact zero counts as no lead. Any other value, negative included, gets the usage
        /// text.
        /// </summary>
        public string LeadHelper => Joint.Lead != 0
            ? $"{owner.LengthUnitText} it slides per turn; negative for a left-hand thread."
            : "Set the lead: until then it slides freely.";

        /// <summary>
        /// What a screw's idle lead says: it slides as though prismatic. Empty
        /// otherwise, and for any other joint.
        /// </summary>
        public string LeadState =>
            Joint.IsScrew && Joint.Lead == 0
                ? "Set the lead: until then it slides freely."
                : string.Empty;

        /// <summary>
        /// True only for a screw whose lead is exactly zero, since LeadState is empty in every
        /// other case.
        /// </summary>
        public bool HasLeadState => LeadState.Length > 0;

        /// <summary>
        /// True of a body's joint other than the one that moves it: it closes a loop.
        /// </summary>
        public bool IsExtra =>
            owner.Rig != null && body != null && owner.Rig.JointMoving(body.Id) != Joint;

        /// <summary>
        /// The joint's first row: the body it moves the body by, or, for a joint
        /// closing a loop, the other body it is pinned to.
        /// </summary>
        public string ParentHint => IsExtra ? "To" : "Parent";

        /// <summary>
        /// Chosen by IsExtra, like ParentHint, so the texts change when the rig makes another joint
        /// the one that moves the body.
        /// </summary>
        public string ParentHelper => IsExtra
            ? "The body this joint pins it to, or the ground: with the body's own joint, it closes a loop."
            : "What the joint hangs from: when the parent moves, the joint and this body go with it.";

        /// <summary>What the joint can hang from.</summary>
        public System.Collections.ObjectModel.ObservableCollection<ModelChoice> ParentChoices { get; private set; }

        /// <summary>
        /// A same-value write is skipped. No notice is raised here; RefreshParents raises ParentId
        /// after refilling the choices.
        /// </summary>
        public Guid ParentId
        {
            get => Joint.ParentBody;
            set
            {
                if (value == Joint.ParentBody)
                    return;
                Joint.ParentBody = value;
            }
        }

        /// <summary>
        /// Where the joint's axis came from, and how it lies.
        /// </summary>
        public string AxisText
        {
            get
            {
                // An empty PickedPart means the axis was typed, not picked.
                string source = Joint.PickedPart.Length > 0
                    ? "Picked on " + owner.PartName(Joint.PickedPart)
                    : "Typed";
                // Ball types report their centre, for example "Typed · at (10, 0, 2.5) mm", using
                // the shown Origin values and the owner's length unit.
                if (IsCentre)
                    return source + string.Format(CultureInfo.CurrentCulture,
                        " · at ({0:0.###}, {1:0.###}, {2:0.###}) {3}",
                        OriginX, OriginY, OriginZ, owner.LengthUnitText);
                // Along names the direction. For a planar it is shown as the normal; for a
                // universal it is the first axis and names the parent body it sits on.
                string line = Along(Joint.DirectionX, Joint.DirectionY, Joint.DirectionZ);
                if (Joint.IsPlanar)
                    return source + " · normal " + line;
                if (Joint.IsUniversal)
                    return source + " · " + line + " · on " + ParentBodyName;
                return source + " · " + line;
            }
        }

        /// <summary>The axis's name: planar's normal, a pin slot's pin.</summary>
        public string AxisCaption
        {
            get
            {
                // Order matters: the centre test comes first, so the ball types never reach the
                // later branches.
                if (IsCentre)
                    return "CENTRE";
                if (Joint.IsPinSlot || Joint.IsArcSlot)
                    return "PIN";
                if (Joint.IsUniversal)
                    return "FIRST AXIS";
                return Joint.IsPlanar ? "PLANE" : "JOINT AXIS";
            }
        }

        public string PickText
        {
            get
            {
                // Follows the same order as AxisCaption, so the button's text and its caption
                // always name the same thing.
                if (IsCentre)
                    return "Pick centre";
                if (Joint.IsPinSlot || Joint.IsArcSlot)
                    return "Pick pin";
                if (Joint.IsUniversal)
                    return "Pick first axis";
                return Joint.IsPlanar ? "Pick plane" : "Pick axis";
            }
        }

        public string PickToolTip
        {
            get
            {
                // Shares the branch order of PickText. AxisHelp reuses this text inside a
                // sentence.
                if (IsCentre)
                    return "Then click the ball or its socket";
                if (Joint.IsPinSlot || Joint.IsArcSlot)
                    return "Then click the pin, or its bore";
                if (Joint.IsUniversal)
                    return "Then click the parent's yoke pin or bore";
                return Joint.IsPlanar
                    ? "Then click the flat face it slides on"
                    : "Then click the pin, shaft or bore the joint turns or slides on";
            }
        }

        /// <summary>What the three boxes are of, by the joint's type.</summary>
        public string OriginHeader
        {
            get
            {
                // Revolute, Prismatic, Cylindrical, Screw and Fixed share the default header.
                switch (Joint.Type)
                {
                    case RigJointType.BallInSlot: return "Centre and slot direction";
                    case RigJointType.BallOnPlane: return "Centre and plane normal";
                    case RigJointType.Ball: return "Centre";
                    case RigJointType.PinSlot: return "Origin and directions";
                    case RigJointType.Universal: return "Centre and axes";
                    case RigJointType.Planar: return "Origin and normal";
                    case RigJointType.ArcSlot: return "Pin and arc centre";
                    default: return "Origin and direction";
                }
            }
        }

        public string OriginHelper
        {
            get
            {
                // Ball types return before the switch, so BallInSlot and BallOnPlane never reach
                // the default case.
                string unit = owner.LengthUnitText;
                if (IsCentre)
                    return $"The centre: {unit}, in the file's frame.";
                switch (Joint.Type)
                {
                    case RigJointType.PinSlot:
                        return $"{unit}, in the file's frame; Direction is the pin's axis. " +
                            "Neither direction need be one long.";
                    case RigJointType.Universal:
                        return $"{unit}, in the file's frame; Direction is the first axis. " +
                            "Neither need be one long.";
                    case RigJointType.ArcSlot:
                        return $"{unit}, in the file's frame; Origin is the pin's centre, " +
                            "Direction its axis.";
                    default:
                        return $"{unit}, in the file's frame; the direction need not be one long.";
                }
            }
        }

        /// <summary>
        /// Each box converts on its own. The getter shows the stored coordinate through
        /// ShownLength, and the setter stores through StoredLength.
        /// </summary>
        public double OriginX
        {
            get => owner.ShownLength(Joint.OriginX);
            set => Joint.OriginX = owner.StoredLength(value);
        }

        public double OriginY
        {
            get => owner.ShownLength(Joint.OriginY);
            set => Joint.OriginY = owner.StoredLength(value);
        }

        public double OriginZ
        {
            get => owner.ShownLength(Joint.OriginZ);
            set => Joint.OriginZ = owner.StoredLength(value);
        }

        /// <summary>
        /// Used by the arc slot as its centre. ArcRadius reads the stored Centre values directly,
        /// not these shown ones.
        /// </summary>
        public double CentreX
        {
            get => owner.ShownLength(Joint.CentreX);
            set => Joint.CentreX = owner.StoredLength(value);
        }

        public double CentreY
        {
            get => owner.ShownLength(Joint.CentreY);
            set => Joint.CentreY = owner.StoredLength(value);
        }

        public double CentreZ
        {
            get => owner.ShownLength(Joint.CentreZ);
            set => Joint.CentreZ = owner.StoredLength(value);
        }

        /// <summary>The rest of a joint's description, for its help area.</summary>
        public string JointHelp
        {
            get
            {
                // Gives the type text and a blank line when there is one, then the parent row's
                // hint and helper. A screw appends its lead helper.
                string text = (HasTypeHelper ? TypeHelper + "\n\n" : string.Empty) +
                    ParentHint + ": " + ParentHelper;
                return Joint.IsScrew ? text + "\n\nLead: " + LeadHelper : text;
            }
        }

        /// <summary>
        /// Replace turns the tooltip into a clause, for example "Pick axis: click the pin, shaft or
        /// bore the joint turns or slides on. …". The flip sentence appears only where CanFlip
        /// holds.
        /// </summary>
        public string AxisHelp => PickText + ": " + PickToolTip.Replace("Then click", "click") +
            ". It fits the axis to the part and snaps it onto X, Y or Z, or parallel to" +
            " another joint, within half a degree." +
            (CanFlip ? "\n\nFlip reverses the direction: positive turns or slides the other way." : string.Empty) +
            "\n\n" + OriginHeader + ": " + OriginHelper;

        public string SecondHelp
        {
            get
            {
                // Built from the same texts as the second pick button. The flip and side sentences
                // are added only where HasSlot and HasSide hold.
                string text = PickSecondText + ": " + PickSecondToolTip.Replace("Then click", "click") + ".";
                if (HasSlot)
                    text += "\n\nFlip reverses the slot's direction: the slide counts positive the other way.";
                return HasSide ? text + "\n\n" + SecondOnHelper : text;
            }
        }

        // --- the second axis or the slot ---

        public bool HasSecond => Joint.HasSlot || Joint.IsBallOnPlane || Joint.IsUniversal || Joint.IsArcSlot;

        /// <summary>
        /// Gates the slot's flip button and its sentence in SecondHelp.
        /// </summary>
        public bool HasSlot => Joint.HasSlot;

        /// <summary>
        /// The arc slot is in HasSecond but not here: its second row is a centre point, shown
        /// through HasArcCentre.
        /// </summary>
        public bool HasSecondDirection => Joint.HasSlot || Joint.IsBallOnPlane || Joint.IsUniversal;

        public bool HasArcCentre => Joint.IsArcSlot;

        /// <summary>
        /// Gates the "on this body / on the parent" choice and its helper in SecondHelp.
        /// </summary>
        public bool HasSide => Joint.HasSide;

        /// <summary>
        /// Checked in order: a ball on a plane, a universal, an arc slot, and then any other joint
        /// reads as a slot.
        /// </summary>
        public string SecondCaption =>
            Joint.IsBallOnPlane ? "PLANE" : Joint.IsUniversal ? "SECOND AXIS" : Joint.IsArcSlot ? "ARC" : "SLOT";

        public string SecondText
        {
            get
            {
                // As with AxisText, an empty SecondPickedPart means the value was typed.
                string source = Joint.SecondPickedPart.Length > 0
                    ? "Picked on " + owner.PartName(Joint.SecondPickedPart)
                    : "Typed";
                if (Joint.IsArcSlot)
                {
                    // Below 1e-6 stored units the pin sits on the centre, so there is no arc to
                    // describe. The message replaces the whole text, including the picked-or-typed
                    // source.
                    double radius = ArcRadius(Joint);
                    if (radius < 1e-6)
                        return "No arc yet: the pin is on its centre. Pick arc, or type the centre.";
                    return source + string.Format(CultureInfo.CurrentCulture,
                        " · centre ({0:0.###}, {1:0.###}, {2:0.###}) · radius {3:0.###} {4}",
                        CentreX, CentreY, CentreZ, owner.ShownLength(radius), owner.LengthUnitText);
                }
                // A universal also shows its centre, taken from the same Origin boxes as the first
                // axis.
                string line = Along(Joint.SecondX, Joint.SecondY, Joint.SecondZ);
                if (Joint.IsUniversal)
                    return source + " · " + line + " · on " + ThisBodyName +
                        string.Format(CultureInfo.CurrentCulture,
                        " · centre ({0:0.###}, {1:0.###}, {2:0.###}) {3}",
                        OriginX, OriginY, OriginZ, owner.LengthUnitText);
                return source + " · " + (Joint.IsBallOnPlane ? "normal " : string.Empty) + line;
            }
        }

        /// <summary>The pin's distance from the arc slot's centre, square to the pin's axis.</summary>
        internal static double ArcRadius(RigJoint j)
        {
            // For example, direction (0, 0, 2), origin (3, 4, 5) and centre (0, 0, 0) give length
            // 2, along 5, and r becomes (3, 4, 0), so the radius is 5.
            double dx = j.DirectionX, dy = j.DirectionY, dz = j.DirectionZ;
            double length = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            double rx = j.OriginX - j.CentreX, ry = j.OriginY - j.CentreY, rz = j.OriginZ - j.CentreZ;
            // With no pin direction there is nothing to project out, and the plain distance from
            // centre to origin is returned.
            if (length > 1e-12)
            {
                // Whatever lies along the pin is no part of the radius.
                double along = (rx * dx + ry * dy + rz * dz) / length;
                // Dividing by length here and above applies the unit direction without changing
                // the stored one, so a direction of any length gives the same radius.
                rx -= along * dx / length;
                ry -= along * dy / length;
                rz -= along * dz / length;
            }
            return Math.Sqrt(rx * rx + ry * ry + rz * rz);
        }

        /// <summary>
        /// Checked in the same order as SecondCaption, so the button and its caption agree.
        /// </summary>
        public string PickSecondText => Joint.IsBallOnPlane
            ? "Pick plane"
            : Joint.IsUniversal ? "Pick second axis" : Joint.IsArcSlot ? "Pick arc" : "Pick slot";

        /// <summary>
        /// Any joint not matched earlier, such as a ball in slot, gets the last and broadest text.
        /// </summary>
        public string PickSecondToolTip => Joint.IsBallOnPlane
            ? "Then click the flat face"
            : Joint.IsUniversal ? "Then click this body's yoke pin or bore" :
            Joint.IsArcSlot ? "Then click the curved side of the arc slot" :
            Joint.IsPinSlot ? "Then click a flat side of the slot" :
            "Then click a flat side of the slot or groove, or the rod or rail it runs along";

        /// <summary>
        /// The owner tracks one joint and one flag at a time. This and IsPickingAxis can never both
        /// be true for a joint.
        /// </summary>
        public bool IsPickingSecond => owner.PickingAxisFor == Joint && owner.PickingSecond;

        public string SecondOnCaption => Joint.IsBallOnPlane ? "PLANE ON"
            : Joint.IsArcSlot ? "ARC ON" : "SLOT ON";

        /// <summary>True: on this body, and the other is driven.</summary>
        public bool SecondOnThisBody
        {
            // Two radio buttons over one flag. Each setter acts only on true, so the button being
            // unchecked never flips the flag back.
            get => !Joint.SecondOnParent;
            set { if (value) Joint.SecondOnParent = false; }
        }

        /// <summary>True: on the parent it hangs from, and this body is driven.</summary>
        public bool SecondOnParent
        {
            get => Joint.SecondOnParent;
            set { if (value) Joint.SecondOnParent = true; }
        }

        /// <summary>
        /// Empty when the row was made without a body.
        /// </summary>
        public string ThisBodyName => body != null ? body.Name : string.Empty;

        public string ParentBodyName => owner.BodyName(Joint.ParentBody);

        public string SecondOnHelper
        {
            get
            {
                // The feature is "plane" for a ball on a plane and "slot" for any other joint. The
                // mover is "pin" for the two pin slots and "ball" otherwise.
                string feature = Joint.IsBallOnPlane ? "plane"
                    : Joint.IsArcSlot ? "slot" : "slot";
                string mover = Joint.IsPinSlot || Joint.IsArcSlot ? "pin" : "ball";
                string pick = Joint.IsBallOnPlane ? "Pick plane" : Joint.IsArcSlot ? "Pick arc" : "Pick slot";
                return $"The {feature} moves with the body chosen, and the {mover} with the other. " +
                    $"{pick} chooses the body of the part clicked.";
            }
        }

        /// <summary>
        /// These three hints follow one rule: a normal for a ball on a plane, a second axis for a
        /// universal, and otherwise a slot direction.
        /// </summary>
        public string SecondHintX =>
            Joint.IsBallOnPlane ? "Normal X" : Joint.IsUniversal ? "Second axis X" : "Slot direction X";

        public string SecondHintY =>
            Joint.IsBallOnPlane ? "Normal Y" : Joint.IsUniversal ? "Second axis Y" : "Slot direction Y";

        public string SecondHintZ =>
            Joint.IsBallOnPlane ? "Normal Z" : Joint.IsUniversal ? "Second axis Z" : "Slot direction Z";

        /// <summary>
        /// A direction's name: the grid axis it lies along or near, or else its
        /// components once made one long.
        /// </summary>
        internal static string Along(double x, double y, double z)
        {
            // Scales the vector to length one first, so only its direction matters.
            double length = Math.Sqrt(x * x + y * y + z * z);
            if (length < 1e-12)
                return "along nothing (no direction)";
            x /= length;
            y /= length;
            z /= length;
            double ax = Math.Abs(x), ay = Math.Abs(y), az = Math.Abs(z);
            double dominant = Math.Max(ax, Math.Max(ay, az));
            // On a tie the first match wins: X, then Y. For (1, 1, 0) the nearest axis is +X at
            // 45°, so the general form is returned.
            string axis = dominant == ax ? (x > 0 ? "+" : "−") + "X"
                : dominant == ay ? (y > 0 ? "+" : "−") + "Y" : (z > 0 ? "+" : "−") + "Z";
            // Within 1e-12 of one, the direction is taken as exactly on the grid axis.
            if (1 - dominant < 1e-12)
                return "along " + axis;
            // Math.Min keeps rounding above 1 out of Acos. For (1, 0.01, 0) dominant is about
            // 0.99995, which gives about 0.5729°, so "0.5729° from +X" is returned.
            double degrees = Math.Acos(Math.Min(1, dominant)) * 180 / Math.PI;
            if (degrees < 1)
                return degrees.ToString("0.####", CultureInfo.CurrentCulture) + "° from " + axis;
            // At one degree or more the unit components are shown, for example "along (0.707,
            // 0.707, 0)".
            return string.Format(CultureInfo.CurrentCulture, "along ({0:0.###}, {1:0.###}, {2:0.###})", x, y, z);
        }

        /// <summary>
        /// True while the owner waits for a click to set this joint's first axis.
        /// </summary>
        public bool IsPickingAxis => owner.PickingAxisFor == Joint && !owner.PickingSecond;

        private readonly ModelViewModel owner;
        private readonly RigBody body;

        /// <summary>
        /// The commands hand the joint to the owner or to the joint itself. None raises notices, so
        /// the view updates only once Refresh runs.
        /// </summary>
        private void PickAxis() => owner.PickAxis(Joint);

        private void PickSecond() => owner.PickSecond(Joint);

        private void Flip() => Joint.Flip();

        private void FlipSecond() => Joint.FlipSecond();

        public void Refresh()
        {
            // The choices are refreshed first, so when ParentId is re-read its value can be
            // matched against the current list.
            RefreshParents();
            // Every bound property is raised by name, because all of them read the joint live. A
            // new bound property must be added here, or it will not update.
            foreach (string name in new[]
            {
                nameof(SelectedType), nameof(IsRevolute), nameof(IsPrismatic), nameof(IsBall),
                nameof(IsPinSlot), nameof(IsBallInSlot), nameof(IsBallOnPlane), nameof(HasDirection),
                nameof(HasAxis), nameof(CanFlip), nameof(TypeName), nameof(TypeHelper), nameof(HasTypeHelper),
                nameof(IsScrew), nameof(Lead), nameof(LeadUnit), nameof(LeadHelper), nameof(LeadState), nameof(HasLeadState), nameof(IsExtra), nameof(ParentHint),
                nameof(JointHelp), nameof(AxisHelp), nameof(SecondHelp), nameof(OriginX), nameof(OriginY), nameof(OriginZ),
                nameof(CentreX), nameof(CentreY), nameof(CentreZ), nameof(ParentHelper), nameof(ParentId),
                nameof(AxisText), nameof(AxisCaption), nameof(PickText),
                nameof(PickToolTip), nameof(OriginHeader), nameof(OriginHelper), nameof(IsPickingAxis),
                nameof(HasSecond), nameof(HasSlot), nameof(HasSecondDirection), nameof(HasArcCentre),
                nameof(HasSide), nameof(SecondCaption), nameof(SecondText), nameof(PickSecondText),
                nameof(PickSecondToolTip), nameof(IsPickingSecond), nameof(SecondOnCaption),
                nameof(SecondOnThisBody), nameof(SecondOnParent), nameof(ThisBodyName),
                nameof(ParentBodyName), nameof(SecondOnHelper), nameof(SecondHintX),
                nameof(SecondHintY), nameof(SecondHintZ) })
                RaisePropertyChanged(name);
        }

        private void RefreshParents()
        {
            Model.ModelRig rig = owner.Rig;
            // Without a rig only Ground is offered. A body's own joint may hang only from
            // RigTree's choices, while a loop-closing joint may pin to any other body.
            IEnumerable<RigBody> choices = rig == null ? Enumerable.Empty<RigBody>()
                : !IsExtra ? RigTree.ParentChoices(rig, body) : rig.Bodies.Where(b => b != body);
            // Ground is always first, with Guid.Empty, which is the value ParentId holds when the
            // joint hangs from nothing.
            var next = new List<ModelChoice> { new ModelChoice(Guid.Empty, "Ground") }
            .Concat(choices.Select(b => new ModelChoice(b.Id, b.Name))).ToList();
            // Compares each id joined with its name. An unchanged list is left alone, so the bound
            // dropdown gets no clear-and-refill.
            if (next.Select(c => c.Id.ToString() + c.Name).SequenceEqual(
                ParentChoices.Select(c => c.Id.ToString() + c.Name)))
                return;
            // Cleared and refilled in place, because the bound collection is the same instance set
            // in the constructor.
            ParentChoices.Clear();
            foreach (ModelChoice choice in next)
                ParentChoices.Add(choice);
            // Makes the dropdown look up its selection again among the new items.
            RaisePropertyChanged(nameof(ParentId));
        }
    }

    /// <summary>
    /// A part of the open model, with whether it is drawn.
    /// </summary>
    public sealed class ModelPartRow : ObservableObject
    {
        /// <summary>
        /// Holds HiddenParts, which IsShown reads and writes when no callbacks are given.
        /// </summary>
        private readonly Model.ModelRig rig;
        /// <summary>
        /// Reports from the scene whether a part key is drawn; this is preferred over HiddenParts
        /// when present.
        /// </summary>
        private readonly Func<string, bool> drawn;
        /// <summary>
        /// Tells the scene to show or hide a part key; this is preferred over HiddenParts when
        /// present.
        /// </summary>
        private readonly Action<string, bool> show;
        /// <summary>
        /// The row's own selection state; it is not stored in the model.
        /// </summary>
        private bool isSelected;

        /// <summary>
        /// A row reads and sets whether its part is drawn through the scene's
        /// callbacks when given; without them, through the rig's hidden parts.
        /// </summary>
        public ModelPartRow(ModelPart part, Model.ModelRig rig, Func<string, bool> drawn = null,
            Action<string, bool> show = null)
        {
            Part = part;
            this.rig = rig;
            this.drawn = drawn;
            this.show = show;
        }

        public ModelPart Part { get; private set; }

        public string Key => Part.Key;

        public string Name => Part.Name;

        public bool IsShown
        {
            // The drawn callback answers when given; otherwise a key is shown unless it is in
            // HiddenParts.
            get => drawn != null ? drawn(Key) : !rig.HiddenParts.Contains(Key);
            set
            {
                // Comparing with the current read skips both the write and the notice when nothing
                // changes.
                if (value == IsShown)
                    return;
                // The show callback takes the change when given. Otherwise showing removes the key
                // from HiddenParts and hiding adds it.
                if (show != null)
                    show(Key, value);
                else if (value)
                    rig.HiddenParts.Remove(Key);
                else
                    rig.HiddenParts.Add(Key);
                // Raised here, unlike the joint's setters, because nothing else re-reads the row
                // after a toggle.
                RaisePropertyChanged(nameof(IsShown));
            }
        }

        public bool IsSelected
        {
            get => isSelected;
            // MvvmLight's Set stores the value and raises IsSelected only when it differs.
            set => Set(ref isSelected, value);
        }

        /// <summary>
        /// Re-reads whether the part is drawn.
        /// </summary>
        public void Refresh() => RaisePropertyChanged(nameof(IsShown));
    }

    /// <summary>
    /// One of the open model's bodies, for the pickers.
    /// </summary>
    public sealed class BodyChoice
    {
        /// <summary>
        /// The brush is built once per choice from the body's colour.
        /// </summary>
        public BodyChoice(Guid id, string name, System.Windows.Media.Color colour)
        {
            Id = id;
            Name = name;
            var dot = new System.Windows.Media.SolidColorBrush(colour);
            // Freezing makes the brush read-only in WPF, so the swatches can share it and it can
            // be used off the thread that made it.
            dot.Freeze();
            Dot = dot;
        }

        public Guid Id { get; private set; }

        public string Name { get; private set; }

        /// <summary>
        /// The body's colour in the model: the swatch beside the name, so the
        /// list reads as what the viewports paint.
        /// </summary>
        public System.Windows.Media.Brush Dot { get; private set; }

        public override string ToString() => Name;
    }

    /// <summary>
    /// A named value for a dropdown.
    /// </summary>
    public sealed class ModelChoice<T>
    {
        /// <summary>
        /// Set once here. Value is what a dropdown binds to, and Name is what it shows, also
        /// through ToString.
        /// </summary>
        public ModelChoice(T value, string name)
        {
            Value = value;
            Name = name;
        }

        public T Value { get; private set; }

        public string Name { get; private set; }

        public override string ToString() => Name;
    }
}
