using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GalaSoft.MvvmLight;
using Gen = global::CyreNia.Generate;
using CyreNiaLocalization = global::CyreNia.Localization.UIStrings;
using CyreNiaVersion = global::CyreNia.Generate.ShowVersion;

namespace CyreNia.ViewModel.Generate
{
    /// <summary>
    /// One exchange in the generate window: what was asked, the reply, the version's name and what it changed.
    /// </summary>
    public class ConversationEntry : ObservableObject
    {
        private Action<ConversationEntry> choose;
        private string reply;
        private string outcome;
        private bool isError;
        private bool isCurrent;
        private string whyNot;
        private IList<string> assumptions;
        private IList<string> warnings;
        private string costLine;
        private bool canChoose = true;

        public ConversationEntry(string request, bool isEarlier = false)
        {
            Request = request;
            IsEarlier = isEarlier;
            // The lists start empty, not null.
            Assumptions = new List<string>();
            Warnings = new List<string>();
            Files = new List<string>();
        }

        /// <summary>The marker row for the show as it was, bound to the original version.</summary>
        public static ConversationEntry AsItWas(CyreNiaVersion zero, Action<ConversationEntry> choose)
        {
            // A null Request makes this the marker row. The original's Number 0 keeps FromText and
            // ChangedText null, so passing no previous version changes nothing.
            ConversationEntry entry = new ConversationEntry(null) { Reply = CyreNiaLocalization.GenerateAsItWasNote };
            entry.Attach(zero, null, choose);
            return entry;
        }

        /// <summary>
        /// What the user asked for. Null on a marker row, which has no question of its own.
        /// </summary>
        public string Request { get; private set; }

        /// <summary>False on that marker row.</summary>
        public bool HasRequest => Request != null;

        /// <summary>The files this request named. Empty when none were.</summary>
        public IList<string> Files { get; set; }

        /// <summary>False for a request that named no file, so no header strip is shown for it.</summary>
        public bool HasFiles => Files != null && Files.Count > 0;

        /// <summary>What this request named, joined for one line of it -- "Crown, Weighting 3".</summary>
        public string FilesText => !HasFiles ? null : string.Join(", ", Files);

        /// <summary>True for the rows that scrolled off the recent window, so the window can space them out.</summary>
        public bool IsEarlier { get; private set; }

        public string Reply
        {
            get => reply;
            set { if (Set(ref reply, value)) RaisePropertyChanged(nameof(HasReply)); }
        }

        /// <summary>
        /// False for the rows that have no reply of their own.
        /// </summary>
        public bool HasReply => !string.IsNullOrEmpty(reply);

        /// <summary>Error styling: the reply is the message.</summary>
        public bool IsError
        {
            get => isError;
            set => Set(ref isError, value);
        }

        /// <summary>
        /// True when this exchange made a show, so a message typed after it is asking for a new version
        /// alongside this one rather than changing it.
        /// </summary>
        public bool MadeShow { get; set; }

        public IList<string> Assumptions
        {
            get => assumptions;
            set { if (Set(ref assumptions, value)) RaisePropertyChanged(nameof(HasAssumptions)); }
        }

        /// <summary>
        /// True when there are assumptions to show.
        /// </summary>
        public bool HasAssumptions => assumptions != null && assumptions.Count > 0;

        public IList<string> Warnings
        {
            get => warnings;
            set { if (Set(ref warnings, value)) RaisePropertyChanged(nameof(HasWarnings)); }
        }

        /// <summary>Other things worth knowing about the result that are not assumptions.</summary>
        public bool HasWarnings => warnings != null && warnings.Count > 0;

        public string Outcome
        {
            get => outcome;
            set { if (Set(ref outcome, value)) RaisePropertyChanged(nameof(HasOutcome)); }
        }

        public bool HasOutcome => !string.IsNullOrEmpty(outcome);

        /// <summary>
        /// "Earlier attempt: $0.85, 2m 03s" on a request that was refused before it could change anything,
        /// so a bill the user still paid is never lost. Null when the request succeeded -- its receipt is
        /// on the version it made.
        /// </summary>
        public string CostLine
        {
            get => costLine;
            set { if (Set(ref costLine, value)) RaisePropertyChanged(nameof(HasCostLine)); }
        }

        public bool HasCostLine => !string.IsNullOrEmpty(costLine);

        /// <summary>The version this exchange made, if any -- a refusal or a question makes none.</summary>
        public CyreNiaVersion Version { get; private set; }

        public bool HasVersion => Version != null;

        /// <summary>"Version 2", or the original show's basis rather than a number.</summary>
        public string VersionText
        {
            get
            {
                if (Version == null) return null;
                // Number 0 is the original, which has no number to show.
                return Version.Number == 0
                    ? CyreNiaLocalization.GenerateVersionOriginal
                    : string.Format(CultureInfo.CurrentCulture, CyreNiaLocalization.GenerateVersion, Version.Number);
            }
        }

        /// <summary>
        /// "from version 1", or "from the original" -- null on the original and for any version whose
        /// parent is the version bound just before it.
        /// </summary>
        public string FromText { get; private set; }

        public bool HasFromText => FromText != null;

        /// <summary>
        /// Why this row may not be chosen right now; shown in place of the chip note while set.
        /// </summary>
        public string WhyNot
        {
            get => whyNot;
            set
            {
                // ChipNote is derived from whyNot, so both it and HasChipNote change with it.
                if (!Set(ref whyNot, value)) return;
                RaisePropertyChanged(nameof(ChipNote));
                RaisePropertyChanged(nameof(HasChipNote));
            }
        }

        /// <summary>
        /// What this version changed. Null on the original, or when no list of changes was given.
        /// </summary>
        public string ChangedText { get; private set; }

        /// <summary>
        /// What the chip row shows about this row: why it may not be chosen, or else what it changed and
        /// where it came from. Null when there is nothing to say.
        /// </summary>
        public string ChipNote
        {
            get
            {
                // A reason not to choose wins over what the version changed and where it came
                // from.
                if (whyNot != null) return whyNot;

                // Whichever of the two are set are joined by a space. Both give "ChangedText
                // FromText", one gives itself alone, and neither gives null.
                List<string> parts = new[] { ChangedText, FromText }.Where(p => p != null).ToList();
                return parts.Count > 0 ? string.Join(" ", parts) : null;
            }
        }

        public bool HasChipNote => ChipNote != null;

        /// <summary>
        /// The versions strip treats these as its selection. Setting it invokes the callback given to
        /// Attach, which is what switches the displayed show.
        /// </summary>
        public bool IsCurrent
        {
            get => isCurrent;
            // Setting true only asks the callback to switch the displayed show, and the owner then
            // calls MarkCurrent. False, or no callback, does nothing.
            set { if (value && choose != null) choose(this); }
        }

        /// <summary>
        /// Whether this version may be chosen right now.
        /// </summary>
        public bool CanChoose
        {
            get => canChoose;
            set => Set(ref canChoose, value);
        }

        /// <summary>
        /// Binds this exchange to the version it made and the callback that chooses it.
        /// </summary>
        public void Attach(CyreNiaVersion version, CyreNiaVersion previous, Action<ConversationEntry> onChoose,
                           IList<string> changed = null)
        {
            Version = version;
            choose = onChoose;

            CyreNiaVersion parent = version.Parent;
            // A version names its parent only when that parent is not the version bound just
            // before it. With versions 1 and 2 bound, a version 3 made from 1 reads "from version
            // 1", while one made from 2 says nothing. The original and versions with no parent
            // never get this text.
            if (version.Number > 0 && parent != null && !ReferenceEquals(parent, previous))
            {
                FromText = parent.Number == 0
                    ? CyreNiaLocalization.GenerateVersionFromOriginal
                    : string.Format(CultureInfo.CurrentCulture, CyreNiaLocalization.GenerateVersionFrom, parent.Number);
            }

            // The original changed nothing by definition, so this stays null there.
            ChangedText = version.Number == 0 || changed == null ? null
                        : changed.Count == 0 ? CyreNiaLocalization.GenerateChangedNone
                        : string.Format(CultureInfo.CurrentCulture, CyreNiaLocalization.GenerateChanged,
                                        Gen.ShowPrompt.Names(changed));

            // Every derived property is raised here, since Attach sets them through private
            // setters.
            RaisePropertyChanged(nameof(ChangedText));
            RaisePropertyChanged(nameof(Version));
            RaisePropertyChanged(nameof(HasVersion));
            RaisePropertyChanged(nameof(VersionText));
            RaisePropertyChanged(nameof(FromText));
            RaisePropertyChanged(nameof(HasFromText));
            RaisePropertyChanged(nameof(ChipNote));
            RaisePropertyChanged(nameof(HasChipNote));
        }

        internal void MarkCurrent(bool current)
        {
            // Sets the field and raises it without the callback, so marking rows never chooses
            // again.
            isCurrent = current;
            RaisePropertyChanged(nameof(IsCurrent));
        }
    }
}
