using System.Collections.Generic;
using GalaSoft.MvvmLight.CommandWpf;

namespace CyreNia.ViewModel
{
	/// <summary>
	/// Ground, the root of the tree: everything that doesn't move with a body. It carries no body and
	/// no joint.
	/// </summary>
	public sealed class GroundNode : RigTreeNode
	{
		/// <summary>
		/// ShowAll goes straight to the view model; ground adds no condition of its own.
		/// </summary>
		public GroundNode(ModelViewModel owner) : base(owner) { ShowAllCommand = new RelayCommand(ShowAll); }
		public RelayCommand ShowAllCommand { get; private set; }

		public override string Identity { get { return "ground"; } }
		public override string Title { get { return "Ground"; } }
		public override string Icon { get { return "Anchor"; } }

		/// <summary>
		/// Ground's eye stands for its own parts.
		/// </summary>
		protected override IEnumerable<string> EyeKeys { get { return Owner.GroundPartKeys(); } }

		/// <summary>
		/// Set from outside, never counted here. The subtitle is only as current as the last set
		/// and the Refresh after it.
		/// </summary>
		public int PartCount { get; internal set; }

		public override string Subtitle
		{
			// One part reads "Fixed · 1 part"; zero reads "Fixed · 0 parts".
			get { return "Fixed · " + PartCount + (PartCount == 1 ? " part" : " parts"); }
		}

		public override string Detail
		{
			get { return PartCount + (PartCount == 1 ? " part" : " parts"); }
		}

		/// <summary>
		/// Whether ground is all the tree has: no bodies have been made yet and the mates aren't used.
		/// </summary>
		public bool IsFirstStep
		{
			// With no rig loaded this is false, not the first step.
			get { return Owner.Rig != null && Owner.Rig.Bodies.Count == 0 && !Owner.UsesMates; }
		}

		/// <summary>
		/// The sentence under the expander, in the model's own terms.
		/// </summary>
		public string Helper
		{
			get
			{
				// What ground means depends on whether mates are used, so the wording follows
				// UsesMates.
				if (Owner.UsesMates) return "The parts no drive moves: in no body, and fixed in SolidWorks, held by something fixed, or only able to spin in place. Tick some in Parts for a new body.";
				return "The parts in no body. They stay where the file puts them.";
			}
		}

		/// <summary>
		/// The model, for the toolbar bound against this node.
		/// </summary>
		public ModelViewModel Model { get { return Owner; } }

		private void ShowAll() { Owner.ShowAll(); }

		public override void Refresh()
		{
			base.Refresh();
			// These two aren't in the base list, so a ground refresh raises them itself.
			RaisePropertyChanged("IsFirstStep");
			RaisePropertyChanged("Helper");
		}
	}
}
