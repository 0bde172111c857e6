using System.Collections.Generic;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using CyreNia.Generate.ModelBuilder;

namespace CyreNia.ViewModel
{
    /// <summary>The Models heading of the mate list: the rig's models, and the ways to add one.</summary>
    public sealed class ModelsNode : RigTreeNode
    {
        public const string ModelsIdentity = "models";

        public ModelsNode(ModelViewModel owner)
            : base(owner)
        {
        }

        public override string Identity
        {
            get { return ModelsIdentity; }
        }

        public override string Title
        {
            get { return "Models"; }
        }

        public override string Icon
        {
            get { return "CubeOutline"; }
        }

        public override string Subtitle
        {
            get
            {
                int count = Owner.ModelNumbers().Count;
                return count + (count == 1 ? " model" : " models");
            }
        }

        public RelayCommand AddModelCommand
        {
            get { return Owner.AddModelCommand; }
        }

        /// <summary>What the heading is for, in Contours' own words: the first model is the rig's frame, each of the
        /// rest is placed against it, and each has its own name, units and Remove on its card.</summary>
        public string Helper
        {
            get
            {
                return "The rig's models, each a STEP or GLB file: the first sets the rig's frame, and each one added is placed against it. "
                    + "Each has its own name, units and Remove on its card; Remove leaves the others where they are. "
                    + "Drop STEP or GLB files on the window to add them.";
            }
        }
    }

    /// <summary>One model of the rig as a row of the tree: its name, its parts, and the warning its card
    /// carries, the model's own Problem when it has one and its units note otherwise.</summary>
    public sealed class ModelRowNode : RigTreeNode
    {
        public ModelRowNode(ModelViewModel owner, ModelCard card)
            : base(owner)
        {
            Card = card;
        }

        public ModelCard Card { get; private set; }

        public int Number
        {
            get { return Card.Number; }
        }

        public override string Identity
        {
            // Keyed by the model's number, so the row keeps its identity while the name changes.
            get { return "model:" + Number; }
        }

        public override string Title
        {
            get { return Owner.ModelNameOf(Number); }
        }

        public override string Icon
        {
            get { return "CubeOutline"; }
        }

        public override string Subtitle
        {
            // Only the first model is marked as the rig's frame.
            get { return Card.PartsText + (Card.IsFirst ? " · the rig's frame" : string.Empty); }
        }

        public override string Detail
        {
            get { return Card.PartsText; }
        }

        /// <summary>The model's own Problem on its card, else its units note, so the tree can show it on the
        /// model's row too. Empty while there is neither.</summary>
        public override string WarningText
        {
            get
            {
                // A Problem outranks the units note; only one warning shows.
                if (Card.HasProblem)
                {
                    return Card.Problem;
                }
                return Card.HasUnitsNote ? Card.UnitsNote : string.Empty;
            }
        }

        /// <summary>The keys of the model's parts, which the row's eye shows and hides together.</summary>
        protected override IEnumerable<string> EyeKeys
        {
            // The parts are found by the model's number, so the eye covers every part that model
            // holds.
            get { return Owner.PartKeysOfModel(Number); }
        }

        public override void Refresh()
        {
            base.Refresh();
            // The card is refreshed with its row, so the Problem and units note the warning reads
            // are current.
            Card.Refresh();
        }
    }
}
