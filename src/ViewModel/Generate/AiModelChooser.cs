using System;
using System.Collections.Generic;
using System.Linq;
using GalaSoft.MvvmLight;
using Gen = CyreNia.Generate;

namespace CyreNia.ViewModel.Generate
{
    /// <summary>
    /// The Generate window's per-panel model choice.
    /// </summary>
    public class AiModelChooser : ObservableObject
    {
        private readonly Gen.AiWindow window;

        private string modelId;
        private bool other;
        private Anthropic.Models.Messages.Effort effort;
        private bool recommended = true;
        private string otherId = "";

        public AiModelChooser(Gen.AiWindow window)
        {
            this.window = window;
            // The last row has a null Id and stands for the Other edit box. IsChosen and Choose
            // tell it apart by that null alone.
            Models = Gen.AiModels.Known.Select(m => new AiModelOption(this, m.Id, m.Name))
                                       .Concat(new[] { new AiModelOption(this, null, "Other model ID...") })
                                       .ToList().AsReadOnly();
            Efforts = Gen.AiModels.Efforts.Select(e => new AiEffortOption(this, e)).ToList().AsReadOnly();
            // Models and Efforts must be set before this, because Reset ends in Changed, which
            // refreshes every option.
            Reset();
        }

        /// <summary>
        /// Raised when the pair changes, so the window can say on the button itself.
        /// </summary>
        public event EventHandler ChoiceChanged;

        /// <summary>The window this chooser belongs to.</summary>
        public Gen.AiWindow Window => window;

        /// <summary>This window's caption.</summary>
        public string Caption => CaptionOf(window);

        /// <summary>
        /// The caption for a window, also usable where there is no chooser to bind to.
        /// </summary>
        public static string CaptionOf(Gen.AiWindow window)
        {
            switch (window)
            {
                case Gen.AiWindow.Show:
                    return "New/edit shows";
                case Gen.AiWindow.Ask:
                    return "Profile point editor";
                default:
                    return "Model window";
            }
        }

        /// <summary>"Recommended: " and the recommended model's text.</summary>
        public string RecommendedText => "Recommended: " + Gen.AiChoice.Recommended(window).Text;

        /// <summary>The pair this window would use right now.</summary>
        public Gen.AiChoice Choice
        {
            get
            {
                // Recommended wins over any pick still held underneath. An Other ID that is blank
                // or all spaces falls back to the recommended model but keeps the chosen effort.
                // With otherId "  ", Choice is the recommended ModelId with the current effort.
                if (recommended) return Gen.AiChoice.Recommended(window);
                string id = other ? otherId.Trim() : modelId;
                return new Gen.AiChoice(String.IsNullOrEmpty(id) ? Gen.AiChoice.Recommended(window).ModelId : id, effort);
            }
        }

        /// <summary>What is said for it: the model's name, and the effort when one was asked for.</summary>
        public string Text => Choice.Text;

        /// <summary>
        /// The button's tooltip: the current choice and how to change it.
        /// </summary>
        public string ToolTip => (recommended ? "Recommended: " : "") + Choice.Text + ". Click to choose another model or effort for this window.";

        public bool IsRecommended
        {
            get => recommended;
            // Only true acts and false is ignored. A radio button being cleared changes nothing,
            // and the side that was set does the switch.
            set { if (value) UseRecommended(true); }
        }

        public bool IsCustom
        {
            get => !recommended;
            set { if (value) UseRecommended(false); }
        }

        public IList<AiModelOption> Models { get; private set; }
        public IList<AiEffortOption> Efforts { get; private set; }

        public bool IsOther => !recommended && other;

        public string OtherId
        {
            get => otherId;
            // Null is stored as "" so Choice can always trim it. Notifications go out only when
            // the text really changed.
            set { if (!Set(ref otherId, value ?? "")) return; Changed(); }
        }

        /// <summary>Take what is saved in this machine's settings, which is also what a new process takes.</summary>
        public void Reset()
        {
            Gen.AiChoice saved = Gen.AiChoice.Saved(window);

            recommended = Gen.AiChoice.SavedIsRecommended(window);
            // A saved pair with no Model is shown as the Other row, with its ID in the edit box.
            other       = saved.Model == null;
            modelId     = other ? Gen.AiChoice.Recommended(window).ModelId : saved.ModelId;
            otherId     = other ? saved.ModelId : "";
            effort      = saved.Effort;

            // The fields above were set directly, bypassing OtherId's setter, and Changed does not
            // raise OtherId.
            RaisePropertyChanged(nameof(OtherId));
            Changed();
        }

        /// <summary>Save the pair for every later process.</summary>
        public void Keep()
        {
            // While Recommended is on, null is saved rather than the pair it resolves to now.
            Gen.AiChoice.Keep(window, recommended ? null : Choice);
        }

        private void UseRecommended(bool value)
        {
            // Repeating the current state raises nothing.
            if (recommended == value) return;

            // Turning Custom on starts from the recommended model when no model was chosen yet.
            if (!value)
            {
                Gen.AiChoice recommendation = Gen.AiChoice.Recommended(window);
                // Only a list pick is seeded. An Other ID is left as it was typed.
                if (!other && String.IsNullOrEmpty(modelId)) modelId = recommendation.ModelId;
            }

            recommended = value;
            Changed();
        }

        /// <summary>
        /// The null row is chosen exactly when other is set. A known row needs other clear and its
        /// Id matching modelId, ignoring case.
        /// </summary>
        internal bool IsChosen(AiModelOption option)
            => option.Id == null ? other : !other &&
               String.Equals(option.Id, modelId, StringComparison.OrdinalIgnoreCase);

        internal void Choose(AiModelOption option)
        {
            // Recommended is not touched here. A pick made while it is on is held, and Choice
            // ignores it until Custom is turned on.
            other = option.Id == null;
            if (!other) modelId = option.Id;
            Changed();
        }

        internal bool IsChosen(AiEffortOption option) => option.Effort == effort;
        internal void Choose(AiEffortOption option) { effort = option.Effort; Changed(); }

        private void Changed()
        {
            RaisePropertyChanged(nameof(IsRecommended));
            RaisePropertyChanged(nameof(IsCustom));
            RaisePropertyChanged(nameof(IsOther));
            RaisePropertyChanged(nameof(Choice));
            RaisePropertyChanged(nameof(Text));
            RaisePropertyChanged(nameof(ToolTip));
            // Each option's IsChosen is derived from this chooser, so choosing one row must
            // refresh them all for the others to clear.
            foreach (AiModelOption option in Models) option.Refresh();
            foreach (AiEffortOption option in Efforts) option.Refresh();
            // The handler is copied first, so one removed in between cannot leave a null to call.
            EventHandler changed = ChoiceChanged;
            if (changed != null) changed(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// One model in a panel's list, which is its own selection.
    /// </summary>
    public class AiModelOption : ObservableObject
    {
        private readonly AiModelChooser owner;

        internal AiModelOption(AiModelChooser owner, string id, string name)
        {
            this.owner = owner;
            Id = id;
            Name = name;
        }

        /// <summary>null is the edit box's row.</summary>
        public string Id { get; private set; }

        public string Name { get; private set; }

        public bool IsChosen
        {
            get => owner.IsChosen(this);
            set { if (value) owner.Choose(this); }
        }

        internal void Refresh() => RaisePropertyChanged(nameof(IsChosen));
    }

    /// <summary>
    /// One effort in that list.
    /// </summary>
    public class AiEffortOption : ObservableObject
    {
        private readonly AiModelChooser owner;

        internal AiEffortOption(AiModelChooser owner, Anthropic.Models.Messages.Effort effort)
        {
            this.owner = owner;
            Effort = effort;
        }

        public Anthropic.Models.Messages.Effort Effort { get; private set; }
        public string Name => Gen.AiModels.EffortText(Effort);
        public bool IsChosen
        {
            get => owner.IsChosen(this);
            set { if (value) owner.Choose(this); }
        }

        internal void Refresh() => RaisePropertyChanged(nameof(IsChosen));
    }
}
