using System.Windows.Media;
using GalaSoft.MvvmLight.CommandWpf;
using CyreNia.Model;

namespace CyreNia.ViewModel
{
	/// <summary>
	/// A mate in the tree, with its Drive page shown beside it.
	/// </summary>
	public sealed class DriveNode : RigTreeNode
	{
		public DriveNode(ModelViewModel owner, MateDriveInfo info, System.Windows.Media.Color colour) : base(owner)
		{
			Info = info;
			Colour = colour;
			// The drive view model is made once, from this mate, and kept for the node's life.
			// Refresh updates it rather than replacing it.
			Drive = new DriveSetupViewModel(owner, info.Mate);

			OpenMateCommand = new RelayCommand(OpenMate);
			BuildLinkageCommand = new RelayCommand(BuildLinkage, CanBuildLinkage);
		}

		/// <summary>Builds the linkage from the mates, starting at this one.</summary>
		public RelayCommand BuildLinkageCommand { get; private set; }
		private bool CanBuildLinkage() { return Owner.CanBuildLinkage; }
		private void BuildLinkage() { Owner.BuildFromMates(Mate.Key); }

		public MateDriveInfo Info { get; private set; }

		/// <summary>Opens the mate this drive is on.</summary>
		public RelayCommand OpenMateCommand { get; private set; }
		private void OpenMate() { Owner.ChooseMate(Mate.Key); }
		public Mate Mate { get { return Info.Mate; } }

		public DriveSetupViewModel Drive { get; private set; }
		public System.Windows.Media.Color Colour { get; private set; }
		/// <summary>
		/// Each read makes a new brush from the colour. It is never null, so HasDot is always true
		/// for a drive row.
		/// </summary>
		public override Brush Dot { get { return new SolidColorBrush(Colour); } }

		/// <summary>
		/// The prefix keeps a drive's identity apart from other rows keyed the same way. A mate
		/// "Slider1" gives "drive:Slider1".
		/// </summary>
		public override string Identity { get { return "drive:" + Mate.Key; } }
		public override string Title { get { return Owner.DriveName(Mate.Key); } }

		/// <summary>A drive's name is its own, not the mate's: renaming it renames the row, not the joint.</summary>
		public string Name { get { MateDrive drive = Owner.Rig == null ? null : Owner.Rig.MateDrive(Mate.Key); return drive == null ? string.Empty : drive.Name; } set { MateDrive drive = Owner.MateDriveFor(Mate); if (drive != null) drive.Name = value ?? string.Empty; } }

		/// <summary>What the mate is called in the model, which is what the tree shows under the name.</summary>
		public string MateName { get { return Mate.Key; } }

		public override string Subtitle
		{
			// Detail is this line without the mate's type. " · changed" is added only while the
			// view model holds an applied override for the mate.
			get { return Mate.TypeName + " · " + Drive.Summary + (Owner.AppliedOverride(Mate.Key) != null ? " · changed" : ""); }
		}

		public override string Detail
		{
			get { return Drive.Summary + (Owner.AppliedOverride(Mate.Key) != null ? " · changed" : ""); }
		}

		/// <summary>
		/// A mate whose drive isn't driven, which is what draws its amber.
		/// </summary>
		public override bool IsNotDriven { get { return !Drive.IsDriven; } }

		/// <summary>
		/// The warning the view model has for this mate's drive.
		/// </summary>
		public override string WarningText { get { return Owner.DriveWarning(Mate.Key); } }

		/// <summary>
		/// What the mate was between, in the file's own names, with its own words for what it did
		/// between them, in sentence case.
		/// </summary>
		public string BetweenText
		{
			get { return Mate.Key + ": " + Mate.TypeName.ToLowerInvariant() + " between " + Owner.MatePartName(Mate.A.Part) + " and " + Owner.MatePartName(Mate.B.Part); }
		}

		/// <summary>
		/// How many parts the mate's value moves, as the view model counts them.
		/// </summary>
		public string MovesText
		{
			get
			{
				int count = Owner.PartsMovedBy(Info);

				// Zero gets a sentence of its own. Otherwise one reads "Moves 1 part." and three
				// read "Moves 3 parts."
				return count == 0
					? "Moves nothing: the joints and mates around it hold it."
					: "Moves " + count + (count == 1 ? " part" : " parts") + ".";
			}
		}

		public override void Refresh()
		{
			base.Refresh();
			// Name and MovesText aren't in the base list, so they are raised here before the
			// drive's own bindings are refreshed.
			foreach (string name in new[] { "Name", "MovesText" }) RaisePropertyChanged(name);
			Drive.Refresh();
		}
	}
}
