using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Media;
using GalaSoft.MvvmLight.CommandWpf;
using CyreNia.Model;

namespace CyreNia.ViewModel
{
	/// <summary>
	/// A body in the model tree: a rigid shape, with the parts it holds and the joint it moves by.
	/// </summary>
	public sealed class BodyNode : RigTreeNode
	{
		private readonly Color colour;

		public BodyNode(ModelViewModel owner, RigBody body, Color colour) : base(owner)
		{
			Body = body;
			this.colour = colour;

			Parts = new ObservableCollection<PartNode>();
			DeleteCommand = new RelayCommand(Delete);
			AddJointCommand = new RelayCommand(AddJoint);
			// Can only run while the owner has ticked parts. That count lives on the owner, so
			// Refresh re-queries it.
			AddTickedCommand = new RelayCommand(AddTicked, CanAddTicked);
			ShowOnlyCommand = new RelayCommand(ShowOnly);
		}

		public RelayCommand ShowOnlyCommand { get; private set; }
		private void ShowOnly() { ToggleShowOnly(); }

		public RigBody Body { get; private set; }

		/// <summary>The body's own joint, whose drive hangs beneath it. Null where it has none.</summary>
		public JointNode OwnJoint { get; internal set; }
		/// <summary>
		/// False for a body with no joint of its own. Joint, Drive and HasDrive then report null or
		/// false as well.
		/// </summary>
		public bool HasJoint { get { return OwnJoint != null; } }

		/// <summary>The body's joint and the drive behind it.</summary>
		public JointViewModel Joint { get { return OwnJoint == null ? null : OwnJoint.Joint; } }
		public DriveSetupViewModel Drive { get { return OwnJoint == null ? null : OwnJoint.Drive; } }
		public bool HasDrive { get { return Drive != null; } }
		public Color Colour { get { return colour; } }

		/// <summary>
		/// The body's colour, carried on the node.
		/// </summary>
		public override Brush Dot { get { return new SolidColorBrush(colour); } }
		public ObservableCollection<PartNode> Parts { get; private set; }

		/// <summary>How deep the body hangs in the chain: its depth in the tree.</summary>
		public int Depth { get { return TreeDepth; } }

		/// <summary>Parts the body carries through the mates besides its own.</summary>
		public int CarriedCount { get; internal set; }

		/// <summary>How many of the body's parts the model no longer holds.</summary>
		public int MissingCount { get; internal set; }

		public RelayCommand DeleteCommand { get; private set; }
		public RelayCommand AddJointCommand { get; private set; }
		public RelayCommand AddTickedCommand { get; private set; }

		/// <summary>
		/// The "body:" prefix keeps a body's identity apart from other node kinds that may share
		/// the same Id.
		/// </summary>
		public override string Identity { get { return "body:" + Body.Id; } }

		protected override System.Collections.Generic.IEnumerable<string> EyeKeys { get { return Body.Parts; } }

		public override string Title { get { return Body.Name.Length > 0 ? Body.Name : "(no name)"; } }

		/// <summary>
		/// A null written here is stored as empty, so Title shows "(no name)" and not a null.
		/// </summary>
		public string Name { get { return Body.Name; } set { Body.Name = value ?? string.Empty; } }

		/// <summary>
		/// The axes the mates drive this body with, where no joint of its own moves it. Null where
		/// the rig offers nothing to go on.
		/// </summary>
		public string MovingAxes { get; internal set; }

		public override string Subtitle
		{
			get
			{
				int parts = Body.Parts.Count;
				// A body with no parts is a frame. For example, 3 parts with 1 missing reads "3
				// parts · 1 missing", while 1 part with 1 missing reads "1 part, missing".
				string text = parts == 0 ? "A frame, no parts" : parts + (parts == 1 ? " part" : " parts");
				if (MissingCount > 0)
				{
					text += MissingCount >= parts ? (parts == 1 ? ", missing" : ", all missing")
						: " · " + MissingCount + " missing";
				}
				if (CarriedCount > 0) text += " · carries " + CarriedCount + " through the mates";

				// A body with its own joint gets no mates note. Otherwise a null MovingAxes means
				// nothing moves it, and an empty MovingAxes means the mates move it with no named
				// axis.
				if (OwnJoint != null) return text;
				if (MovingAxes == null) return text + " · no joint: held where it is";
				return text + (MovingAxes.Length > 0
					? " · no joint: moved by " + MovingAxes + " through the mates"
					: " · no joint: moved by the mates");
			}
		}

		public override string Detail
		{
			get
			{
				int parts = Body.Parts.Count;
				string text = parts == 0 ? "frame" : parts + (parts == 1 ? " part" : " parts");
				if (MissingCount > 0)
				{
					text += MissingCount >= parts ? (parts == 1 ? ", missing" : ", all missing")
						: " · " + MissingCount + " missing";
				}
				if (OwnJoint != null) return text;
				// The short form for the tree row names no axes. It only tells mates-moved bodies
				// from held ones.
				return text + (MovingAxes != null ? " · moved by the mates" : " · no joint");
			}
		}

		/// <summary>
		/// What having no joint means, for the joint tab of a body that has none.
		/// </summary>
		public string NoJointText
		{
			get
			{
				if (MovingAxes == null) return "No joint moves this body, so it stays where the file puts it.";
				if (MovingAxes.Length <= 0)
					return "It has no joint of its own: the assembly's mates move it, though no axis drives them.";

				return "It has no joint of its own: " + MovingAxes + " move"
					+ (MovingAxes.Contains(" and ") ? "" : "s") + " it through the assembly's mates.";
			}
		}

		/// <summary>A body with no parts is a frame.</summary>
		public bool IsFrame { get { return Body.Parts.Count == 0; } }

		public override string WarningText
		{
			get
			{
				if (MissingCount == 0) return string.Empty;

				// Follows the same all-or-some split as Subtitle, so the warning and the subtitle
				// agree.
				string were = MissingCount >= Body.Parts.Count
					? (Body.Parts.Count == 1 ? "Its part isn't" : "None of its parts are")
					: (MissingCount == 1 ? "1 of its parts isn't" : MissingCount + " of its parts aren't");
				return were + " in the model: its file isn't there, or they were renamed or taken out of it. "
					+ "They stay in the body, and come back with the file.";
			}
		}

		public bool HasTicked { get { return Owner.TickedCount > 0; } }

		private void Delete() { Owner.DeleteBody(Body); }
		private void AddJoint() { Owner.AddJoint(Body); }
		private bool CanAddTicked() { return Owner.TickedCount > 0; }
		private void AddTicked() { Owner.AddTickedTo(Body); }

		public override void Refresh()
		{
			// These three properties and the command's enabled state are raised here as well as
			// the base node's properties.
			base.Refresh();
			RaisePropertyChanged("IsFrame");
			RaisePropertyChanged("HasTicked");
			RaisePropertyChanged("Name");
			AddTickedCommand.RaiseCanExecuteChanged();
		}
	}
}
