using System;
using System.Collections.Generic;
using System.Globalization;
using GalaSoft.MvvmLight;
using CyreNiaLocalization = global::CyreNia.Localization.UIStrings;

namespace CyreNia.ViewModel.Generate
{
    /// <summary>
    /// One exchange in the editor's conversation: what was asked about the selected point, what it says
    /// back, and the outline it left the point on.
    /// </summary>
    public class AskEntry : ObservableObject
    {
        private AskEntryState state;
        private string reply;
        private string details;
        private bool isEarlier;
        private Action<AskEntry> choose;
        private bool isCurrent;
        private bool canChoose;
        private string chipNote;
        private string costLine;
        private IList<string> warnings = new List<string>();

        public AskEntry(string request, string scope, bool startsConversation)
        {
            Request = request;
            Scope = scope;
            StartsConversation = startsConversation;
            // Every asked entry starts as Asking, and the caller moves it on through State.
            state = AskEntryState.Asking;
        }

        /// <summary>
        /// This is for marker rows only. Request and Scope stay null, so HasRequest is false.
        /// </summary>
        private AskEntry() { }

        /// <summary>The row that says asking again starts from the outline again.</summary>
        public static AskEntry Restart() => new AskEntry
        {
            IsRestart = true,
            RestartText = CyreNiaLocalization.PointAskStartedAgain
        };

        /// <summary>
        /// The zero row: this window's way back to the points as they were loaded.
        /// </summary>
        public static AskEntry AsItWas(IList<double> take, Action<AskEntry> onChoose)
        {
            // Changed has no line in StateText, so this row shows no status.
            AskEntry entry = new AskEntry { state = AskEntryState.Changed };
            entry.SetVersion(take, CyreNiaLocalization.GenerateVersionOriginal, onChoose);
            return entry;
        }

        /// <summary>
        /// What was typed. Null on the marker rows, which have no question of their own.
        /// </summary>
        public string Request { get; private set; }

        /// <summary>False on a marker row.</summary>
        public bool HasRequest => Request != null;

        /// <summary>"Earlier attempt: $0.85, 2m 03s", on an attempt that finished without producing an
        /// outline, so a bill the user still paid is never lost. Null when the attempt succeeded.</summary>
        public string CostLine
        {
            get => costLine;
            set { if (Set(ref costLine, value)) RaisePropertyChanged(nameof(HasCostLine)); }
        }

        /// <summary>False when there is no cost line to show.</summary>
        public bool HasCostLine => !String.IsNullOrEmpty(costLine);

        /// <summary>
        /// What this exchange was about, or null on a marker row.
        /// </summary>
        public string Scope { get; private set; }

        /// <summary>True only on the entry that opened the conversation.</summary>
        public bool StartsConversation { get; private set; }

        public bool IsRestart { get; private set; }
        public string RestartText { get; private set; }

        public AskEntryState State
        {
            get => state;
            set
            {
                // An unchanged state raises nothing. A change raises every property derived from
                // state.
                if (state == value) return;
                state = value;
                RaisePropertyChanged(nameof(State));
                RaisePropertyChanged(nameof(StateText));
                RaisePropertyChanged(nameof(HasStateText));
                RaisePropertyChanged(nameof(IsError));
                RaisePropertyChanged(nameof(IsAsking));
            }
        }

        /// <summary>The line shown for the entry's state, or null when there is none.</summary>
        public string StateText
        {
            get
            {
                switch (state)
                {
                    case AskEntryState.Asking:
                        // The first question and a follow-up get different wording.
                        return StartsConversation ? CyreNiaLocalization.PointAskAsking : CyreNiaLocalization.PointAskAskingAgain;
                    case AskEntryState.Stopping:
                        return CyreNiaLocalization.GenerateStopping;
                    case AskEntryState.NoChange:
                        return CyreNiaLocalization.PointAskNoChange;
                    case AskEntryState.Stopped:
                        return CyreNiaLocalization.PointAskStopped;
                    case AskEntryState.Failed:
                        return CyreNiaLocalization.PointAskFailed;
                    default:
                        return null;
                }
            }
        }

        public bool HasStateText => StateText != null;

        /// <summary>
        /// Stopping still counts as asking, so the row keeps its asking look until a final state is
        /// set.
        /// </summary>
        public bool IsAsking => state == AskEntryState.Asking || state == AskEntryState.Stopping;

        /// <summary>Error styling: the reply is the message.</summary>
        public bool IsError => state == AskEntryState.Failed;

        /// <summary>
        /// What the model said about the result, or the reason there is no outline to show.
        /// </summary>
        public string Reply
        {
            get => reply;
            set
            {
                if (!Set(ref reply, value)) return;
                RaisePropertyChanged(nameof(HasReply));
            }
        }

        /// <summary>
        /// A reply of only whitespace counts as none.
        /// </summary>
        public bool HasReply => !String.IsNullOrWhiteSpace(reply);

        /// <summary>
        /// What the outline the entry produced could not have. Empty until one succeeds.
        /// </summary>
        public IList<string> Warnings
        {
            get => warnings;
            // Null becomes an empty list, so HasWarnings can always read Count.
            set { if (Set(ref warnings, value ?? new List<string>())) RaisePropertyChanged(nameof(HasWarnings)); }
        }

        public bool HasWarnings => warnings.Count > 0;

        /// <summary>
        /// What the canvas said about the result. Null while there is no outline to speak of.
        /// </summary>
        public string Details
        {
            get => details;
            set
            {
                if (!Set(ref details, value)) return;
                RaisePropertyChanged(nameof(HasDetails));
            }
        }

        /// <summary>False while there is nothing of what was built to show, so the row collapses.</summary>
        public bool HasDetails => !String.IsNullOrWhiteSpace(details);

        /// <summary>
        /// An exchange that scrolled off the recent window.
        /// </summary>
        public bool IsEarlier
        {
            get => isEarlier;
            set => Set(ref isEarlier, value);
        }

        /// <summary>The outline this exchange left the point on, if it left one.</summary>
        public IList<double> Take { get; private set; }
        /// <summary>
        /// HasVersion follows Take alone. The Restart row never has one.
        /// </summary>
        public bool HasVersion => Take != null;
        public string VersionText { get; private set; }

        /// <summary>
        /// Numbered rows read as GenerateVersion formatted with the number in the current culture.
        /// Only AsItWas uses the original's text.
        /// </summary>
        public void SetVersion(IList<double> take, int number, Action<AskEntry> onChoose)
            => SetVersion(take, String.Format(CultureInfo.CurrentCulture, CyreNiaLocalization.GenerateVersion, number), onChoose);

        private void SetVersion(IList<double> take, string text, Action<AskEntry> onChoose)
        {
            Take = take;
            VersionText = text;
            this.choose = onChoose;
            // Take and VersionText have private setters, so their changes are announced here.
            RaisePropertyChanged(nameof(Take));
            RaisePropertyChanged(nameof(HasVersion));
            RaisePropertyChanged(nameof(VersionText));
        }

        /// <summary>
        /// The version strip treats these as its selection; choosing this entry points the editor at
        /// what it produced.
        /// </summary>
        public bool IsCurrent
        {
            get => isCurrent;
            // Setting true stores nothing. It asks the callback to choose this entry, and the
            // owner reports back through MarkCurrent. False, or a row with no callback, does
            // nothing.
            set { if (value && choose != null) choose(this); }
        }

        internal void MarkCurrent(bool current)
        {
            // Sets the field without the callback, so the owner can mark rows without choosing
            // again.
            isCurrent = current;
            RaisePropertyChanged(nameof(IsCurrent));
        }

        /// <summary>
        /// Whether this result may be chosen right now.
        /// </summary>
        public bool CanChoose
        {
            get => canChoose;
            set => Set(ref canChoose, value);
        }

        /// <summary>
        /// Why this row may not be chosen, shown where its chip is.
        /// </summary>
        public string ChipNote
        {
            get => chipNote;
            set { if (Set(ref chipNote, value)) RaisePropertyChanged(nameof(HasChipNote)); }
        }

        /// <summary>
        /// Unlike HasCostLine, an empty note still counts here. Only null hides it.
        /// </summary>
        public bool HasChipNote => chipNote != null;
    }
}
