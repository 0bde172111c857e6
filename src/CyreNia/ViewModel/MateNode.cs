using System;
using System.Globalization;
using GalaSoft.MvvmLight.CommandWpf;
using CyreNia.Model;

namespace CyreNia.ViewModel
{
    /// <summary>One SolidWorks mate, as it appears in the mate list: its key (the name SolidWorks exports
    /// it under), its type, the parts it joins, and the rig's override of its range, value and flip.</summary>
    public sealed class MateNode : RigTreeNode
    {
        internal const string IdentityPrefix = "mate:";

        public MateNode(ModelViewModel owner, Mate mate)
            : base(owner)
        {
            Mate = mate;
            OpenCommand = new RelayCommand(Open);
            BackToSolidWorksCommand = new RelayCommand(BackToSolidWorks);
            BackToMatesCommand = new RelayCommand(BackToMates);
        }

        /// <summary>Opens the mate's card.</summary>
        public RelayCommand OpenCommand { get; private set; }

        public RelayCommand BackToSolidWorksCommand { get; private set; }

        public RelayCommand BackToMatesCommand { get; private set; }

        public Mate Mate { get; private set; }

        /// <summary>The mate's ID in the tree.</summary>
        public override string Identity
        {
            // The prefix keeps a mate's identity apart from those of cables, models and the
            // headings.
            get { return IdentityPrefix + Mate.Key; }
        }

        public override string Title
        {
            get { return Mate.Key; }
        }

        public override string Icon
        {
            get { return "LinkVariant"; }
        }

        public string TypeName
        {
            get { return Mate.TypeName; }
        }

        public override string Subtitle
        {
            get
            {
                // Off outranks changed, and changed outranks not applied, so only one state shows.
                string state = IsOff ? "off" : IsChanged ? "changed" : HasIssue ? "not applied" : string.Empty;
                return TypeName + (state.Length > 0 ? " · " + state : string.Empty);
            }
        }

        /// <summary>The parts the mate joins, in their SolidWorks names.</summary>
        public string PartsText
        {
            get { return Owner.SolidWorksPartName(Mate.A.Part) + " and " + Owner.SolidWorksPartName(Mate.B.Part); }
        }

        /// <summary>Whether the mate's key, its type, or either part's name holds the search text, ignoring
        /// case.</summary>
        internal bool Matches(string find)
        {
            return Contains(Mate.Key, find)
                || Contains(TypeName, find)
                || Contains(Owner.SolidWorksPartName(Mate.A.Part), find)
                || Contains(Owner.SolidWorksPartName(Mate.B.Part), find);
        }

        private static bool Contains(string text, string find)
        {
            // A null text never matches.
            return text != null && text.IndexOf(find, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private Model.MateOverride Override
        {
            // Null while there is no rig.
            get { return Owner.Rig == null ? null : Owner.Rig.MateOverride(Mate.Key); }
        }

        private MateOverrideIssue Issue
        {
            get { return Owner.OverrideIssueOf(Mate.Key); }
        }

        public bool HasIssue
        {
            get { return Issue != null; }
        }

        /// <summary>Why the rig's override of this mate isn't applied, if it isn't.</summary>
        public override string WarningText
        {
            get { return HasIssue ? "Its override isn't applied: " + Issue.Reason : string.Empty; }
        }

        public bool IsOff
        {
            // Override is read without a null check, so an applied override must mean the rig
            // holds one.
            get { return Owner.AppliedOverride(Mate.Key) != null && Override.Off; }
        }

        public bool IsChanged
        {
            get { return Owner.AppliedOverride(Mate.Key) != null && !Override.Off; }
        }

        /// <summary>Whether the rig holds a non-empty override of this mate.</summary>
        public bool IsOverridden
        {
            get { return Override != null && !Override.IsEmpty; }
        }

        // True while the solver will use the mate: its option on the rig. Not the same as IsOff and
        // IsChanged, which read whether an override is applied at all.
        public bool IsUsed
        {
            // With no override the mate is used; only an override marked Off leaves it out.
            get { return Override == null || !Override.Off; }
            set { Owner.ChangeOverride(Mate, o => o.Off = !value); }
        }

        public bool HasRange
        {
            get { return Mate.HasRange; }
        }

        public bool HasValue
        {
            get { return Mate.HasValue; }
        }

        public bool CanFlip
        {
            get { return Mate.CanFlip; }
        }

        /// <summary>Whether there is a "now" to show: a range or a value.</summary>
        public bool HasNow
        {
            get { return HasRange || HasValue; }
        }

        /// <summary>What flipping means in this mate, in words: the two directions the solver can hold it to.</summary>
        public string FlipMeaning
        {
            get { return Mate.FlipMeaning + " SolidWorks holds it as the assembly was exported."; }
        }

        /// <summary>The unit of the row's shown values: the selected rig's length unit, or degrees for an
        /// angle mate.</summary>
        public string Unit
        {
            get { return Mate.IsAngle ? "°" : Owner.LengthUnitText; }
        }

        /// <summary>A value from the solver in the window's unit for this mate's kind: a length in the
        /// model's unit, an angle converted from radians to degrees.</summary>
        private double ShownFromSolver(double v)
        {
            // For example, an angle of π/2 from the solver shows as 90.
            return Mate.IsAngle ? v * 180 / Math.PI : Owner.ShownLength(v);
        }

        /// <summary>A stored override value in the window's unit for this mate's kind; an angle is passed
        /// through as stored.</summary>
        private double? ShownOf(double? stored)
        {
            // Angles pass through both ways here, so an override angle is kept as typed, in
            // degrees. Only lengths go through the window's unit.
            return stored == null ? (double?)null : (Mate.IsAngle ? stored.Value : Owner.ShownLength(stored.Value));
        }

        /// <summary>A typed number back to the store's own unit for this mate's kind.</summary>
        private double? Stored(double? shown)
        {
            return shown == null ? (double?)null : (Mate.IsAngle ? shown.Value : Owner.StoredLength(shown.Value));
        }

        public double? Minimum
        {
            // Each field falls back on its own: a null override value shows the solver's value for
            // that field alone.
            get { return Override == null || Override.Minimum == null ? ShownFromSolver(Mate.Minimum) : ShownOf(Override.Minimum); }
            set { Owner.ChangeOverride(Mate, o => o.Minimum = Stored(value)); }
        }

        public double? Maximum
        {
            get { return Override == null || Override.Maximum == null ? ShownFromSolver(Mate.Maximum) : ShownOf(Override.Maximum); }
            set { Owner.ChangeOverride(Mate, o => o.Maximum = Stored(value)); }
        }

        public double? Value
        {
            get { return Override == null || Override.Value == null ? ShownFromSolver(Mate.Value) : ShownOf(Override.Value); }
            set { Owner.ChangeOverride(Mate, o => o.Value = Stored(value)); }
        }

        public bool Flip
        {
            get { return Override != null && Override.Flip; }
            set { Owner.ChangeOverride(Mate, o => o.Flip = value); }
        }

        /// <summary>The range line: where SolidWorks runs the mate, in the window's unit and this mate's
        /// own kind.</summary>
        public string SolidWorksRangeText
        {
            get { return "SolidWorks: " + Format(ShownFromSolver(Mate.Minimum)) + " to " + Format(ShownFromSolver(Mate.Maximum)) + " " + Unit; }
        }

        /// <summary>The value line: the single value SolidWorks runs the mate at.</summary>
        public string SolidWorksValueText
        {
            get { return "SolidWorks: " + Format(ShownFromSolver(Mate.Value)) + " " + Unit; }
        }

        /// <summary>The mate's value as the solver has it now, in this mate's own kind; "—" while there is
        /// none.</summary>
        public string NowText
        {
            get
            {
                var raw = Owner.MateNow(Mate.Key);
                // Reversed only while the flip is set and the override is applied; NaN means there
                // is no current value.
                if (Flip && IsChanged && !double.IsNaN(raw))
                {
                    raw = Mate.FlippedBack(raw);
                }
                return "Now " + (double.IsNaN(raw) ? "—" : Format(ShownFromSolver(raw)) + " " + Unit);
            }
        }

        /// <summary>The mate's current value changed: its line is told.</summary>
        internal void RaiseNow()
        {
            RaisePropertyChanged("NowText");
        }

        public string StateText
        {
            get
            {
                if (IsOff)
                {
                    return "Switched off in this project: the solver leaves it out.";
                }
                if (IsChanged)
                {
                    return "Changed in this project.";
                }
                return "As SolidWorks has it.";
            }
        }

        /// <summary>A shown value without the trailing zeros a fixed three decimals would leave.</summary>
        private static string Format(double v)
        {
            // At most three decimals with trailing zeros dropped: 12.500 shows as "12.5" and 3 as
            // "3".
            return v.ToString("0.###", CultureInfo.CurrentCulture);
        }

        /// <summary>Switch to this mate's own card.</summary>
        private void Open()
        {
            Owner.ChooseMate(Mate.Key);
        }

        /// <summary>Back to the mate as SolidWorks has it: the rig's override of it cleared.</summary>
        private void BackToSolidWorks()
        {
            Owner.ClearOverride(Mate.Key);
        }

        /// <summary>Back to the mate list.</summary>
        private void BackToMates()
        {
            Owner.Choose("mates");
        }

        public override void Refresh()
        {
            base.Refresh();
            // These are every property that reads the override, the applied state or the unit, so
            // all of them are raised together.
            foreach (var n in new[] { "IsOff", "IsChanged", "IsOverridden", "IsUsed",
                "Minimum", "Maximum", "Value", "Flip", "NowText", "StateText",
                "HasIssue", "PartsText", "Unit", "SolidWorksRangeText", "SolidWorksValueText" })
            {
                RaisePropertyChanged(n);
            }
        }
    }
}
