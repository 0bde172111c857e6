using GalaSoft.MvvmLight.CommandWpf;
using CyreNia.Model;

namespace CyreNia.ViewModel
{
	/// <summary>
	/// A joint under a body: the motion the body is carried by, with the drive on it where the joint
	/// has a value.
	/// </summary>
	public sealed class JointNode : RigTreeNode
	{
		public JointNode(ModelViewModel owner, RigJoint joint, RigBody body, System.Windows.Media.Color colour)
			: base(owner)
		{
			Body = body;
			Colour = colour;
			Joint = new JointViewModel(owner, joint, body);
			// Only a joint with a value gets a drive. HasDrive, IsNotDriven, WarningText and
			// Refresh all check for null.
			Drive = joint.HasValue ? new DriveSetupViewModel(owner, joint) : null;
			DeleteCommand = new RelayCommand(Delete);
		}

		public RigBody Body { get; private set; }
		public System.Windows.Media.Color Colour { get; private set; }
		public JointViewModel Joint { get; private set; }
		public DriveSetupViewModel Drive { get; private set; }
		public bool HasDrive { get { return Drive != null; } }
		public RelayCommand DeleteCommand { get; private set; }

		/// <summary>
		/// Keyed on the joint's id, so the row keeps its place across rebuilds while the id stays
		/// the same.
		/// </summary>
		public override string Identity { get { return "joint:" + Joint.Joint.Id; } }

		/// <summary>
		/// Whether this is the body's own joint rather than an extra one.
		/// </summary>
		public bool IsOwn { get { return !Joint.IsExtra; } }

		public override string Icon { get { return JointViewModel.IconFor(Joint.Joint.Type); } }

		public override string Title
		{
			// Only an extra joint with a non-blank name shows that name. A body's own joint is
			// always titled by type and parent, e.g. "Revolute to Arm".
			get { return HasOwnName ? Joint.Joint.Name : TypeAndTo; }
		}

		public override string Subtitle
		{
			get
			{
				// With no drive, a fixed joint reads "held as modelled" and any other reads
				// "passive".
				string state = Drive != null ? Drive.Summary
					: (Joint.Joint.IsFixed ? "held as modelled" : "passive");
				// When the title is the name, the type and parent move into the subtitle, so they
				// still show.
				return HasOwnName ? TypeAndTo + " · " + state : state;
			}
		}

		private string TypeAndTo
		{
			get { return Joint.TypeName + " to " + Owner.BodyName(Joint.Joint.ParentBody); }
		}

		/// <summary>
		/// A name of only spaces counts as no name.
		/// </summary>
		private bool HasOwnName { get { return Joint.IsExtra && Joint.Joint.Name.Trim().Length > 0; } }

		/// <summary>The joint's name as the rig carries it, for the tree's own name box.</summary>
		public string Name { get { return Joint.Joint.Name; } set { Joint.Joint.Name = value ?? string.Empty; } }

		/// <summary>
		/// Whether the drive on the joint is not driven.
		/// </summary>
		public override bool IsNotDriven { get { return Drive != null && Drive.IsNotDriven; } }

		/// <summary>
		/// The one thing to say about a joint's row: whatever the drive below it warns of. Empty for
		/// a joint with no drive at all.
		/// </summary>
		public override string WarningText
		{
			get { return Drive == null ? string.Empty : Owner.DriveWarning(Drive.Key); }
		}

		private void Delete() { Owner.DeleteJoint(Joint.Joint); }

		public override void Refresh()
		{
			base.Refresh();
			// Name and IsOwn aren't in the base list.
			RaisePropertyChanged("Name");
			RaisePropertyChanged("IsOwn");
			Joint.Refresh();
			if (Drive != null) Drive.Refresh();
		}
	}
}
