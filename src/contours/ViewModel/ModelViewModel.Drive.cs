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
    /// The drive setup window on one mate: what moves it and how. The model view's model
    /// does most of the work, and the mate stays in its hands all the while: edits fall
    /// through to the mate's own drive, which lives in the view's model and is saved with
    /// it; a driven joint's limit tools stay separate, on the joint's window.
    /// </summary>
    public sealed class DriveSetupViewModel : ObservableObject
    {
        #region Fields

        /// <summary>
        /// Exactly one of joint and mate is non-null, as the two public constructors guarantee.
        /// </summary>
        private readonly ModelViewModel owner;
        private readonly RigJoint joint;   // When the mate is a rigged joint's representative.
        private readonly Mate mate;        // When it is a SolidWorks limit mate's.

        #endregion

        #region Constructors

        internal DriveSetupViewModel(ModelViewModel owner, RigJoint joint) : this(owner, joint, null) { }

        internal DriveSetupViewModel(ModelViewModel owner, Mate mate) : this(owner, null, mate) { }

        /// <summary>
        /// Private so that callers can only pass a joint or a mate, never both.
        /// </summary>
        private DriveSetupViewModel(ModelViewModel owner, RigJoint joint, Mate mate)
        {
            this.owner = owner;
            this.joint = joint;
            this.mate = mate;

            Drives = new ObservableCollection<DriveRow>();
            LeaderChoices = new ObservableCollection<ModelChoice>();

            AddDriveCommand = new RelayCommand(AddDrive);
            ClearLimitsCommand = new RelayCommand(ClearLimits);
            BackToSolidWorksCommand = new RelayCommand(BackToSolidWorks);
            BackToShowCommand = new RelayCommand(BackToShow);

            // The rows and leader choices are built once here; Refresh keeps them in step
            // afterwards.
            RefreshDrives();
            RefreshLeaders();
        }

        #endregion

        #region Properties

        public string Key => joint == null ? mate.Key : RigConstraints.JointKey(joint.Id);

        /// <summary>True on a driven joint's window, where its limits show and stay its own.</summary>
        public bool IsJoint => joint != null;

        /// <summary>What the window edits: the joint, else the mate's own drive, made the first time.</summary>
        internal IAxisDriven Target => joint != null ? (IAxisDriven)joint : owner.MateDriveFor(mate);

        public RelayCommand AddDriveCommand { get; private set; }
        public RelayCommand ClearLimitsCommand { get; private set; }

        public RelayCommand BackToSolidWorksCommand { get; private set; }

        /// <summary>What the window's numbers are in.</summary>
        public string Unit => IsAngle ? "°" : owner.LengthUnitText;

        /// <summary>A mate's angle, else a joint saying it's one.</summary>
        private bool IsAngle => joint == null ? mate.IsAngle : joint.ValueIsAngle;

        /// <summary>What the rig stores out and in, in what the window shows.</summary>
        internal double Out(double v) => IsAngle ? v : owner.ShownLength(v);
        /// <summary>
        /// For lengths, In inverts Out. Angles pass through both unchanged because they are already
        /// in degrees here.
        /// </summary>
        internal double In(double v) => IsAngle ? v : owner.StoredLength(v);

        /// <summary>
        /// Null stays null, so a blank limit round-trips as no limit.
        /// </summary>
        private double? Out(double? v) => v.HasValue ? Out(v.Value) : (double?)null;

        private double? In(double? v) => v.HasValue ? In(v.Value) : (double?)null;

        /// <summary>Axis 0 first ("What moves it"), then the rig's columns.</summary>
        public ObservableCollection<DriveRow> Drives { get; private set; }

        public bool IsDriven
        {
            get
            {
                // Reads the mate's drive without making one, unlike Target, so merely opening the
                // window never adds a drive to the rig.
                IAxisDriven d = joint != null ? (IAxisDriven)joint
                                              : (owner.Rig == null ? null : owner.Rig.MateDrive(mate.Key));

                return d != null && d.DriveAxes().Any();
            }
        }

        #endregion

        #region How it moves

        #region Modes

        /// <summary>Only a joint chooses between driven, passive and following.</summary>
        public bool HasPassiveChoice => joint != null;

        /// <summary>Whether the joint may be moved by its axes.</summary>
        public bool CanBeDriven => joint != null && !joint.AlwaysPassive;

        /// <summary>Passive: it is whatever the linkage says, within its limits.</summary>
        public bool IsPassive
        {
            get { return joint != null && joint.IsPassive; }
            set
            {
                // Setting false does nothing. A mode is left only when another mode's setter picks
                // it, so clearing the old choice can't undo the new one.
                if (value && joint != null) owner.SetDriveMode(joint, true, Guid.Empty);
            }
        }

        /// <summary>Moved by its own axes: none set is free, within its limits, like a mate.</summary>
        public bool IsAxisDriven
        {
            // Neither passive nor following. For a mate both are always false, so a mate always
            // reads as axis-driven.
            get { return !IsPassive && !IsFollows; }
            set
            {
                if (value && joint != null) owner.SetDriveMode(joint, false, Guid.Empty);
            }
        }

        /// <summary>Follows another joint: offset plus ratio times its value (gears, a belt, mirrored motion).</summary>
        public bool IsFollows
        {
            get { return joint != null && joint.IsFollowing; }
            set
            {
                // Switching to follow picks the first leader choice. Nothing happens with no
                // leaders, or when the joint already follows.
                if (!value || joint == null || joint.IsFollowing || LeaderChoices.Count == 0) return;

                owner.SetDriveMode(joint, false, LeaderChoices[0].Id);
            }
        }

        /// <summary>There must be a joint to follow.</summary>
        public bool CanFollow => LeaderChoices.Count > 0;

        /// <summary>The joints this one may follow: any is valid, none follows it.</summary>
        public ObservableCollection<ModelChoice> LeaderChoices { get; private set; }

        public Guid LeaderId
        {
            get { return joint == null ? Guid.Empty : joint.FollowsJoint; }
            set
            {
                // An empty id is refused, so a cleared box can't end following; only another
                // mode's setter does that.
                if (joint == null || value == Guid.Empty || value == joint.FollowsJoint) return;

                owner.SetDriveMode(joint, false, value);
            }
        }

        /// <summary>The ratio in this joint's own units per the followed joint's values.</summary>
        public double FollowRatio
        {
            // The stored ratio is in stored units, and the box shows it scaled by RatioScale. The
            // setter divides by the same scale.
            get { return joint == null ? 1 : joint.FollowRatio * RatioScale; }
            set { if (joint != null) joint.FollowRatio = value / RatioScale; }
        }

        /// <summary>This joint's units per the leader's: mm against a length leader, degrees and angles either way.</summary>
        private double RatioScale
        {
            get
            {
                RigJoint leader = joint != null && owner.Rig != null ? owner.Rig.Joint(joint.FollowsJoint) : null;
                double thisMm = IsAngle ? 1 : owner.ShownLength(1);
                double leaderMm = leader == null || leader.ValueIsAngle ? 1 : owner.ShownLength(1);

                // Let k = ShownLength(1). A length following an angle scales by k, an angle
                // following a length by 1/k, and like following like by 1. With no leader, only
                // this joint's own unit counts.
                return thisMm / leaderMm;
            }
        }

        public string RatioUnit
        {
            get
            {
                RigJoint leader = joint != null && owner.Rig != null ? owner.Rig.Joint(joint.FollowsJoint) : null;

                // With no leader found, the text reads "per unit".
                return Unit + " per " + (leader == null ? "unit" : leader.ValueIsAngle ? "°" : owner.LengthUnitText);
            }
        }

        public string PassiveText
        {
            get
            {
                if (joint != null && joint.HasSlot) return "The " + (joint.IsPinSlot ? "pin's" : "ball's")
                                                          + " place along the slot, " + owner.LengthUnitText
                                                          + " from where it is modelled: the linkage places it, within its limits.";
                if (joint != null && joint.IsArcSlot) return "The pin's place round the arc, degrees from where it is modelled:"
                                                           + " the linkage places it, within its limits.";

                return "Passive: the linkage places it, within its limits.";
            }
        }

        public bool IsNotDriven => !IsPassive && !IsFollows && !IsDriven;

        public string Summary
        {
            get
            {
                if (IsPassive) return "passive";
                // Shows the stored ratio, not FollowRatio's scaled one.
                if (IsFollows) return "follows " + owner.BodyJointName(joint.FollowsJoint)
                                        + " × " + joint.FollowRatio.ToString("0.####", CultureInfo.CurrentCulture);

                IAxisDriven d = joint != null ? (IAxisDriven)joint
                                              : (owner.Rig == null ? null : owner.Rig.MateDrive(mate.Key));

                // One name per drive axis, joined as "A + B"; an empty list reads "not driven".
                List<string> names = d == null ? null : d.DriveAxes().Select(owner.AxisName).ToList();

                return names != null && names.Count > 0 ? string.Join(" + ", names) : "not driven";
            }
        }

        public string NotDrivenText => joint == null ? "Not driven: the mate is free inside its range."
                                                     : "Not driven: the joint is held at its offset.";

        // A passive joint has no offset: the linkage places it.
        public bool HasOffset => !IsPassive;

        public string DriveHelp
        {
            get
            {
                if (joint == null) return "The axes that drive this limit mate, each times its ratio: its value is"
                                        + " the offset plus their sum. With no axis it is free inside its range,"
                                        + " wherever the linkage puts it.";

                return "Driven: by one or more axes, each times its ratio; the value is the offset plus their sum"
                     + " (a CoreXY's gantry is ½A − ½B).\n\n"
                     + "Passive: no axis drives it; the linkage places it, within its limits." + (IsPassive ? " " + PassiveText : string.Empty) + "\n\n"
                     + "Follows: its value is the offset plus the ratio times another joint's: gears, a belt,"
                     + " a rack and pinion, mirrored motion. A gear pair's ratio is minus its teeth counts' ratio,"
                     + " a belt's plus.";
            }
        }

        /// <summary>The window's one offset help, in either mode.</summary>
        public string LimitsHelp => OffsetHelper;

        #endregion

        #region What it does to the model

        /// <summary>
        /// What the axes do to the model (for the show AI), as the drive carries it.
        /// </summary>
        public string Meaning
        {
            get
            {
                IAxisDriven d = joint != null ? (IAxisDriven)joint
                                              : (owner.Rig == null ? null : owner.Rig.MateDrive(mate.Key));

                return d == null ? string.Empty : d.Meaning;
            }
        }

        /// <summary>There's something to say, and the view has an axis to give it to.</summary>
        public bool OffersMeaning => (joint == null || IsAxisDriven) && Meaning.Length > 0;

        public string MeaningHelp => "What the axes do to the model, for the show AI, written by the AI model builder"
                                   + " when it rigs the model. To change it, ask the model builder. Your own words"
                                   + " for an axis go in its description, on the Axes tab's General page: the show AI"
                                   + " gets both, and yours win where they differ.";

        #endregion

        #region Follows

        /// <summary>The joints this one may follow; equal sets keep the collection (and the box's open menu).</summary>
        private void RefreshLeaders()
        {
            ModelRig rig = owner.Rig;

            // The candidates are other joints that have a value and whose following would not loop
            // back to this one. The list is empty with no rig, with no joint, or when this joint
            // has no value.
            List<ModelChoice> now = rig == null || joint == null || !joint.HasValue ? new List<ModelChoice>()
                                  : rig.Joints.Where(j => j != joint && j.HasValue && !rig.WouldLoop(joint, j.Id))
                                              .Select(j => new ModelChoice(j.Id, owner.BodyJointName(j.Id))).ToList();

            // Compared by id and name, in order, so a reorder or a rename rebuilds the list, while
            // an unchanged one is left alone.
            if (now.Select(c => c.Id.ToString() + c.Name)
                   .SequenceEqual(LeaderChoices.Select(c => c.Id.ToString() + c.Name))) return;

            LeaderChoices.Clear();
            foreach (ModelChoice choice in now) LeaderChoices.Add(choice);

            // Clearing the items can drop the box's selection; raising LeaderId lets the box
            // select it again.
            RaisePropertyChanged(nameof(LeaderId));
        }

        #endregion

        #region The rows

        /// <summary>
        /// Goes through Target, so a mate's drive is made on its first added axis.
        /// </summary>
        private void AddDrive()
        {
            IAxisDriven d = Target;
            if (d != null) d.Drives.Add(new RigDrive());
        }

        /// <summary>Drops its column (everything after steps up one); axis 0 with nothing after it is just unset.</summary>
        internal void RemoveDrive(DriveRow row)
        {
            IAxisDriven d = Target;
            int index = Drives.IndexOf(row);

            if (d == null || index < 0) return;

            // Row i, for i > 0, is d.Drives[i - 1], because row 0 is axis 0, held on d itself.
            if (index > 0)
            {
                d.Drives.RemoveAt(index - 1);
                return;
            }

            // A set 0 is removed like any other drive: it is just unset, and the next
            // rises into it, so the map shows exactly what was set, nothing pre-filled.
            if (d.Drives.Count == 0)
            {
                d.AxisId = Guid.Empty;
                d.Scale = 1;
                return;
            }

            // Row 0 removed with drives behind it: the first drive's axis and scale move into axis
            // 0, and that drive leaves the list. Axes A, B, C become B, C.
            RigDrive first = d.Drives[0];   // Axis 0 is whichever stands first.
            d.AxisId = first.AxisId;
            d.Scale = first.Scale;

            d.Drives.RemoveAt(0);
        }

        private int RowCount
        {
            get
            {
                IAxisDriven d = joint != null ? (IAxisDriven)joint
                                              : (owner.Rig == null ? null : owner.Rig.MateDrive(mate.Key));

                // Always one more than the drive count, because the axis 0 row exists even with no
                // drive.
                return d == null ? 1 : d.Drives.Count + 1;
            }
        }

        /// <summary>Rebuilds the rows.</summary>
        private void RefreshDrives()
        {
            // New row objects each time; bindings to the old rows are dropped.
            Drives.Clear();
            Drives.Add(new DriveRow(owner, this, null));

            IAxisDriven d = joint != null ? (IAxisDriven)joint
                                          : (owner.Rig == null ? null : owner.Rig.MateDrive(mate.Key));

            if (d != null) foreach (RigDrive drive in d.Drives) Drives.Add(new DriveRow(owner, this, drive));
        }

        #endregion

        public double Offset
        {
            get
            {
                IAxisDriven d = joint != null ? (IAxisDriven)joint
                                              : (owner.Rig == null ? null : owner.Rig.MateDrive(mate.Key));

                // A mate without a drive shows its minimum as the offset. The setter goes through
                // Target, so typing an offset makes the drive.
                return Out(d == null ? Shown(mate.Minimum) : d.Offset);
            }
            set
            {
                IAxisDriven d = Target;
                if (d != null) d.Offset = In(value);
            }
        }

        public string OffsetHelper
        {
            get
            {
                if (IsPassive) return "A blank limit is none.";

                if (IsFollows) return "Offset: its value with the joint it follows at 0. A blank limit is none.";

                if (joint == null) return "Offset: the mate's value with every axis at 0; its lower limit when the drive was made."
                                        + " Min and Max are the mate's range: changed here, they override SolidWorks' in this project only"
                                        + " (a blank one is SolidWorks'), and Back to SolidWorks puts it back.";

                return "Offset: the joint's value with every drive axis at 0. A blank limit is none.";
            }
        }

        #region The limits (driven mates and joints)

        public string LimitsCaption => "LIMITS";

        public bool HasEditableLimits => joint != null || mate.HasRange;

        /// <summary>A joint's limits are its own to clear; a mate's are SolidWorks'.</summary>
        public bool CanClearLimits => joint != null;

        /// <summary>Min and Max are the mate's range: overridden here for the project, SolidWorks' is one Back to SolidWorks away.</summary>
        public bool IsMate => mate != null && !mate.IsJoint;

        public double? Minimum
        {
            // A mate's minimum is stored in radians for an angle. Shown turns it into degrees, and
            // Out then converts only lengths.
            get { return Out(joint != null ? joint.Minimum : (double?)Shown(mate.Minimum)); }
            set
            {
                if (joint != null) joint.Minimum = In(value);
                else if (IsMate) SetRange(value, lower: true);
            }
        }

        public double? Maximum
        {
            get { return Out(joint != null ? joint.Maximum : (double?)Shown(mate.Maximum)); }
            set
            {
                if (joint != null) joint.Maximum = In(value);
                else if (IsMate) SetRange(value, lower: false);
            }
        }

        private void SetRange(double? shown, bool lower)
        {
            Mate baseline = owner.SolidWorksMate(mate.Key);
            // With no SolidWorks baseline for the key, the edit is dropped.
            if (baseline == null) return;

            // The reverse of the getter: degrees back to radians for an angle, In for a length. A
            // blank box stores null, the side the help text calls SolidWorks' own.
            double? stored = shown.HasValue ? (double?)(mate.IsAngle ? shown.Value * Math.PI / 180 : In(shown.Value)) : null;
            owner.ChangeOverride(baseline, o => { if (lower) o.Minimum = stored; else o.Maximum = stored; });
        }

        /// <summary>SolidWorks' range, shown when it has one and the box holds an override of it.</summary>
        public string SolidWorksRangeText
        {
            get
            {
                Mate baseline = IsMate ? owner.SolidWorksMate(mate.Key) : null;

                return baseline == null ? string.Empty
                                        : "SolidWorks: " + Format(Out(Shown(baseline.Minimum))) + " to "
                                                         + Format(Out(Shown(baseline.Maximum))) + " " + Unit;
            }
        }

        public bool IsOverridden
        {
            // An override object with nothing set counts as not overridden.
            get { MateOverride held = IsMate && owner.Rig != null ? owner.Rig.MateOverride(mate.Key) : null; return held != null && !held.IsEmpty; }
        }

        private void BackToSolidWorks()
        {
            if (IsMate) owner.ClearOverride(mate.Key);
        }

        private void ClearLimits()
        {
            if (joint == null) return;   // A mate's limits are SolidWorks'.

            joint.Minimum = null;
            joint.Maximum = null;
        }

        /// <summary>What the limits amount to, for the window's line of them.</summary>
        public string RangeText
        {
            get
            {
                double? low = Minimum;
                double? high = Maximum;

                if (low == null && high == null) return "No limits";

                return (low.HasValue ? Format(low.Value) : "no limit") + " to "
                     + (high.HasValue ? Format(high.Value) : "no limit") + " " + Unit;
            }
        }

        /// <summary>The mate's value right now (its editor's one), else unknown.</summary>
        public string NowText
        {
            get
            {
                double now = owner.DriveNow(Key);

                // DriveNow returns NaN when the value is unknown, which shows as a dash.
                return double.IsNaN(now) ? "—" : Format(Out(now)) + " " + Unit;
            }
        }

        #region The jog tool

        /// <summary>The jog slider's end points: the limits still take precedence, and an unlimited mate gets a range to move in.</summary>
        public double JogMinimum
        {
            get
            {
                double? low = Minimum;
                return low.HasValue ? low.Value : -JogSpan;
            }
        }

        public double JogMaximum
        {
            get
            {
                double? high = Maximum;
                return high.HasValue ? high.Value : JogSpan;
            }
        }

        /// <summary>
        /// Half the span used when a side has no limit: 180° for an angle, else the model size in
        /// shown units, rounded and never below 1. A 0.3 mm model gets ±1.
        /// </summary>
        private double JogSpan => IsAngle ? 180 : Math.Max(1, Math.Round(Out(owner.ModelSizeMm)));

        /// <summary>The held value while held, else the mate's value now, else the offset.</summary>
        public double JogValue
        {
            get
            {
                // While held, the slider reads owner.JogAt, the single held value, not this mate's
                // own.
                if (IsJogging) return Out(owner.JogAt);

                double now = owner.DriveNow(Key);
                return double.IsNaN(now) ? Offset : Out(now);
            }
            set
            {
                // A dead hold keeps reading the mate's own value, so a rest is no move; another mate's glide moves it, and says so.
                if (!IsJogging && Math.Abs(value - JogValue) < 1e-6) return;

                // Sent in stored units, by key.
                owner.Jog(Key, In(value));
            }
        }

        public string Name => owner.DriveName(Key);

        public bool IsJogging => owner.IsJogging(Key);

        public string JogText => Format(JogValue) + " " + Unit;

        public string JogHelper
        {
            get
            {
                return !IsPassive && !IsFollows ? "Moves this drive alone; the show is untouched."
                                                : "Moves the linkage by this joint; the show is untouched.";
            }
        }

        /// <summary>Leaves a held jog for the show pose, on the model view's own command.</summary>
        public RelayCommand BackToShowCommand { get; private set; }

        private void BackToShow() { owner.EndJog(); }

        internal void RaiseJog()
        {
            RaisePropertyChanged(nameof(JogValue));
            RaisePropertyChanged(nameof(IsJogging));
            RaisePropertyChanged(nameof(JogText));
        }

        internal void RaiseNow()
        {
            RaisePropertyChanged(nameof(NowText));

            // The slider follows the model only while it is rest.
            if (!IsJogging)
            {
                RaisePropertyChanged(nameof(JogValue));
                RaisePropertyChanged(nameof(JogText));
            }
        }

        #endregion

        #endregion

        // A mate's angles are radians inside; everything shown is degrees.
        private double Shown(double v) => mate == null || !mate.IsAngle ? v : v * 180 / Math.PI;

        /// <summary>
        /// At most three decimals in the user's culture: 2.5 reads "2.5" and 2 reads "2".
        /// </summary>
        private static string Format(double v) => v.ToString("0.###", CultureInfo.CurrentCulture);

        #endregion

        #region Methods

        public void Refresh()
        {
            // A changed row count rebuilds the rows; an equal one refreshes each row in place and
            // keeps the row objects.
            if (Drives.Count != RowCount) RefreshDrives();
            else foreach (DriveRow row in Drives) row.Refresh();

            RefreshLeaders();

            // Every bound property is raised here; a new bound property has to be added to this
            // list or it goes stale.
            foreach (string property in new[] { nameof(Unit), nameof(IsDriven), nameof(IsPassive), nameof(IsAxisDriven), nameof(IsFollows), nameof(CanFollow),
                                                nameof(CanBeDriven), nameof(LeaderId), nameof(FollowRatio), nameof(RatioUnit), nameof(HasOffset), nameof(IsNotDriven), nameof(Summary),
                                                nameof(Offset), nameof(OffsetHelper), nameof(PassiveText), nameof(DriveHelp), nameof(LimitsHelp), nameof(LimitsCaption), nameof(Minimum), nameof(Maximum),
                                                nameof(RangeText), nameof(NowText), nameof(JogMinimum), nameof(JogMaximum), nameof(SolidWorksRangeText), nameof(IsOverridden), nameof(HasEditableLimits), nameof(CanClearLimits),
                                                nameof(JogValue), nameof(IsJogging), nameof(JogText), nameof(JogHelper), nameof(Name), nameof(Meaning), nameof(OffersMeaning) })
                RaisePropertyChanged(property);
        }

        #endregion
    }
}
