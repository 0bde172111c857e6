using System;
using System.Collections.Generic;
using CyreNia.Generate;
using CyreNia.Localization;
using CyreNia.Model;
using GalaSoft.MvvmLight;

namespace CyreNia.ViewModel
{
    /// <summary>One exchange with the AI about a model. As a card it's a chat
    /// turn: the request at its top, null for the "as it was" version, which
    /// is the model before anything was asked.</summary>
    public class ModelAiEntry : ObservableObject
    {
        private string reply;
        private string details;
        private IList<string> warnings = new List<string>();
        private Action<ModelAiEntry> choose;
        private bool isCurrent, canChoose;
        private string costLine;
        private string savedText;

        /// <summary>
        /// A request entry starts in Asking. Its version, cost, reply and warnings are all filled
        /// in later, as the answer arrives.
        /// </summary>
        public ModelAiEntry(string request, bool startsConversation)
        {
            Request = request;
            StartsConversation = startsConversation;
            state = ModelAiState.Asking;
        }

        private ModelAiEntry()
        {
        }

        /// <summary>A request that was kept rather than asked for, with a
        /// summary as its reply.</summary>
        public static ModelAiEntry Kept(string request, string summary)
        {
            // A kept entry is already Changed and never gets a version or a callback. HasVersion
            // stays false, and setting IsCurrent on it does nothing.
            return new ModelAiEntry { Request = request, reply = summary,
                state = ModelAiState.Changed };
        }

        /// <summary>The first entry: the open model as it was, before anything
        /// was asked.</summary>
        public static ModelAiEntry AsItWas(ModelRig rig, ModelState model,
            Action<ModelAiEntry> onChoose)
        {
            // Request stays null here, so HasRequest is false. Its version text is the fixed
            // "original" string, not a number.
            var entry = new ModelAiEntry { state = ModelAiState.Changed };
            entry.SetVersion(rig, model, UIStrings.GenerateVersionOriginal, onChoose);
            return entry;
        }

        /// <summary>Null on the "as it was" entry: no request was made for it.</summary>
        public string Request { get; private set; }
        public bool HasRequest { get { return Request != null; } }

        /// <summary>What the request cost, once it came back. Set after the
        /// entry exists, because the reply arrives later.</summary>
        public string CostLine
        {
            get { return costLine; }
            // Set returns false for an equal value, so HasCostLine is raised only on a real
            // change.
            set { if (Set(ref costLine, value)) RaisePropertyChanged(nameof(HasCostLine)); }
        }
        public bool HasCostLine { get { return !string.IsNullOrEmpty(costLine); } }

        private ModelAiState state;

        /// <summary>True when this request is the first of a conversation; its
        /// waiting text says it takes longer.</summary>
        public bool StartsConversation { get; private set; }

        public ModelAiState State
        {
            get { return state; }
            set
            {
                // Every property below is computed from state, so each must be raised here. A new
                // state-dependent property needs its own line.
                if (state == value) return;
                state = value;
                RaisePropertyChanged(nameof(State));
                RaisePropertyChanged(nameof(StateText));
                RaisePropertyChanged(nameof(HasStateText));
                RaisePropertyChanged(nameof(IsError));
                RaisePropertyChanged(nameof(IsAsking));
            }
        }

        public string StateText
        {
            get
            {
                switch (state)
                {
                    // StartsConversation is fixed in the constructor, so a change of state is the
                    // only thing that changes this text.
                    case ModelAiState.Asking: return StartsConversation
                        ? "Asking... a conversation's first request takes a few minutes."
                        : "Asking...";
                    case ModelAiState.Stopping: return UIStrings.GenerateStopping;
                    case ModelAiState.Stopped: return "Stopped. Nothing was changed.";
                    case ModelAiState.Failed: return "Failed. Nothing was changed.";
                    // Changed has no text, so HasStateText is false once the answer is in.
                    default: return null;
                }
            }
        }
        public bool HasStateText { get { return StateText != null; } }

        /// <summary>True while the request is running or being stopped.</summary>
        public bool IsAsking
        {
            get { return state == ModelAiState.Asking || state == ModelAiState.Stopping; }
        }
        public bool IsError { get { return state == ModelAiState.Failed; } }

        public string Reply
        {
            get { return reply; }
            set { if (Set(ref reply, value)) RaisePropertyChanged(nameof(HasReply)); }
        }
        /// <summary>
        /// A whitespace-only reply counts as none.
        /// </summary>
        public bool HasReply { get { return !string.IsNullOrWhiteSpace(reply); } }

        public IList<string> Warnings
        {
            get { return warnings; }
            set
            {
                // Null becomes a fresh empty list, so HasWarnings never meets null. Adding to the
                // list in place raises nothing.
                if (!Set(ref warnings, value ?? new List<string>())) return;
                RaisePropertyChanged(nameof(HasWarnings));
            }
        }
        public bool HasWarnings { get { return warnings.Count > 0; } }

        public string Details
        {
            get { return details; }
            set { if (Set(ref details, value)) RaisePropertyChanged(nameof(HasDetails)); }
        }
        public bool HasDetails { get { return !string.IsNullOrWhiteSpace(details); } }

        /// <summary>The rig of this version.</summary>
        public ModelRig Rig { get; private set; }
        public ModelState Model { get; private set; }

        /// <summary>The generated version behind this card, set after the card
        /// is built.</summary>
        public CyreNia.Generate.ModelBuilder.ModelVersion Made { get; internal set; }

        /// <summary>
        /// Only Rig decides this. A version set with a null rig still reads as no version.
        /// </summary>
        public bool HasVersion { get { return Rig != null; } }

        public string VersionText { get; private set; }

        public void SetVersion(ModelRig rig, ModelState model, int number, Action<ModelAiEntry> onChoose)
        {
            // The number goes into the version template in the current culture. Number 3 gives the
            // template with "3" in it.
            SetVersion(rig, model,
                string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    UIStrings.GenerateVersion, number),
                onChoose);
        }

        private void SetVersion(ModelRig rig, ModelState model, string text,
            Action<ModelAiEntry> onChoose)
        {
            // All four values are assigned before any notification, so a handler never sees a new
            // rig beside an old model. The callback is replaced as well.
            Rig = rig;
            Model = model;
            VersionText = text;
            choose = onChoose;
            RaisePropertyChanged(nameof(Rig));
            RaisePropertyChanged(nameof(Model));
            RaisePropertyChanged(nameof(HasVersion));
            RaisePropertyChanged(nameof(VersionText));
        }

        /// <summary>Setting it true asks the panel, through its callback, to
        /// make this entry current; the panel then calls MarkCurrent.</summary>
        public bool IsCurrent
        {
            get { return isCurrent; }
            // Setting false is ignored, and the getter only changes through MarkCurrent. A binding
            // that unchecks the card shows it checked until the panel calls MarkCurrent(false).
            set { if (value && choose != null) choose(this); }
        }

        internal void MarkCurrent(bool current)
        {
            // There is no equality check here, so the notifications are raised even when nothing
            // changed.
            isCurrent = current;
            RaisePropertyChanged(nameof(IsCurrent));
            RaisePropertyChanged(nameof(ChipNote));
            RaisePropertyChanged(nameof(HasChipNote));
        }

        public string SavedText
        {
            get { return savedText; }
            internal set
            {
                if (!Set(ref savedText, value)) return;
                RaisePropertyChanged(nameof(HasSavedText));
            }
        }
        public bool HasSavedText { get { return !string.IsNullOrEmpty(savedText); } }
        public string SavedPath { get; internal set; }

        public bool CanChoose
        {
            get { return canChoose; }
            set { Set(ref canChoose, value); }
        }

        /// <summary>"in the model" on the current card; null on the others.</summary>
        public string ChipNote
        {
            get
            {
                // This depends only on isCurrent, which is why MarkCurrent raises it.
                if (!isCurrent) return null;
                return "in the model";
            }
        }
        public bool HasChipNote { get { return ChipNote != null; } }
    }
}
