using System;
using System.Collections.ObjectModel;
using GalaSoft.MvvmLight.CommandWpf;
using CyreNia.Model;

namespace CyreNia.ViewModel
{
	/// <summary>
	/// One of the parts a body is built from.
	/// 
	/// A part can be renamed where it can be seen, moved between bodies and groups, and made into a
	/// cable.
	/// </summary>
	public sealed class PartNode : RigTreeNode
	{
		/// <summary>
		/// When set, the part is drawn with no indent whatever its Depth.
		/// </summary>
		private bool flat;

		public PartNode(ModelViewModel owner, ModelPartRow row) : base(owner)
		{
			Row = row;

			RemoveCommand = new RelayCommand(Remove);
			LeaveGroupCommand = new RelayCommand(LeaveGroup);
			// The command is enabled only while the owner allows cable editing.
			MakeCableCommand = new RelayCommand(MakeCable, CanMakeCable);
		}

		public ModelPartRow Row { get; private set; }

		/// <summary>
		/// Makes a cable from this part.
		/// </summary>
		public RelayCommand MakeCableCommand { get; private set; }

		/// <summary>Whether cables can be edited at all.</summary>
		private bool CanMakeCable() { return Owner.CanEditCables; }
		private void MakeCable() { Owner.MakeCableFromPart(Row.Key); }

		/// <summary>Takes the part out of its body.</summary>
		public RelayCommand RemoveCommand { get; private set; }

		/// <summary>
		/// Takes the part out of its group, without deleting it.
		/// </summary>
		public RelayCommand LeaveGroupCommand { get; private set; }

		/// <summary>
		/// The group the part lies in, or none. Changing it moves the part to that group.
		/// </summary>
		public Guid GroupId
		{
			// Guid.Empty stands for "no group", whether there is no rig or the part lies in none.
			get { RigPartGroup group = Owner.Rig == null ? null : Owner.Rig.PartGroupOf(Row.Key); return group != null ? group.Id : Guid.Empty; }
			set
			{
				// Writing back the current group does nothing, so a binding echoing its own value
				// moves nothing.
				if (Owner.Rig == null || value == GroupId) return;

				// An id matching no group yields null, the same move LeaveGroup makes, so choosing
				// Guid.Empty takes the part out of its group.
				Owner.MoveToGroup(Row.Key, System.Linq.Enumerable.FirstOrDefault(Owner.Rig.PartGroups, g => g.Id == value));
			}
		}

		/// <summary>The groups the part can lie in.</summary>
		public ObservableCollection<ModelChoice> GroupChoices { get { return Owner.GroupChoices; } }

		/// <summary>Every mate this part takes part in.</summary>
		public System.Collections.Generic.IList<MateNode> Mates { get { return Owner.MatesOn(Row.Key); } }
		public bool HasMates { get { return Mates.Count > 0; } }

		public override string Identity { get { return "part:" + Row.Key; } }
		public override string Title { get { return Owner.PartName(Row.Key); } }

		/// <summary>What the parts list sorts the part by: the name it shows.</summary>
		public string Caption { get { return Title; } }

		/// <summary>
		/// The row of the body the part sits in, set where the tree's rows are built. Null where it sits in none.
		/// </summary>
		public BodyNode BodyRoot { get; internal set; }

		/// <summary>The part's own name, set where it lives. Empty until it gets one.</summary>
		public string Name { get { return Owner.Rig == null ? string.Empty : Owner.Rig.PartNameOf(Row.Key) ?? string.Empty; } set { if (Owner.Rig != null) Owner.Rig.SetPartName(Row.Key, value); } }

		/// <summary>
		/// What the name box shows empty, over the file's own name.
		/// </summary>
		public string NameHint { get { return "Name (file: " + Row.Name + ")"; } }

		/// <summary>
		/// Whether the part has been given a name of its own.
		/// </summary>
		public bool HasOwnName { get { return Owner.Rig != null && Owner.Rig.PartNameOf(Row.Key) != null; } }

		/// <summary>
		/// What the file calls the part, where it has been named. Empty otherwise.
		/// </summary>
		public string FileNameText { get { return Owner.Rig == null || Owner.Rig.PartNameOf(Row.Key) == null ? string.Empty : "In the file: " + Row.Name; } }

		/// <summary>
		/// Where in its body's chain the part is, set where the tree's rows are built.
		/// </summary>
		public int Depth { get; internal set; }
		internal bool Flat
		{
			get { return flat; }
			// Only Indent depends on this flag, so only Indent is raised, and only on a real
			// change.
			set { if (flat != value) { flat = value; RaisePropertyChanged("Indent"); } }
		}
		/// <summary>
		/// The left margin grows by TreeIndentPx for each level: depth 3 is three times
		/// TreeIndentPx, depth 0 none.
		/// </summary>
		public System.Windows.Thickness Indent { get { return new System.Windows.Thickness(flat ? 0 : TreeIndentPx * Depth, 0, 0, 0); } }

		/// <summary>
		/// The body the part sits in, where one does. Setting it moves the part to that body.
		/// </summary>
		public Guid BodyId
		{
			get
			{
				RigBody body = Owner.Rig == null ? null : Owner.Rig.BodyOf(Row.Key);
				return body == null ? Guid.Empty : body.Id;
			}
			set
			{
				// As with GroupId, no rig or the same body means no move.
				if (Owner.Rig == null || value == BodyId) return;

				Owner.MovePart(Row.Key, Owner.Rig.Body(value));
			}
		}

		public ObservableCollection<ModelChoice> BodyChoices { get { return Owner.BodyChoices; } }

		public string BodyText { get { return Owner.PartPlace(Row.Key); } }

		/// <summary>
		/// The part's colour, as the model gives it.
		/// </summary>
		public override System.Windows.Media.Brush Dot { get { return Owner.PartDot(Row.Key); } }

		public bool CanMove { get { return Owner.CanMovePart(Row.Key); } }

		/// <summary>
		/// What decides where the part can go.
		/// </summary>
		public string MovedByText { get { return Owner.MovedByText(Row.Key); } }

		/// <summary>
		/// A null body takes the part out of its body altogether.
		/// </summary>
		private void Remove() { Owner.MovePart(Row.Key, null); }
		private void LeaveGroup() { Owner.MoveToGroup(Row.Key, null); }

		public override void Refresh()
		{
			base.Refresh();
			// These names must match the properties above; one left out keeps its old value on
			// screen after a refresh.
			foreach (string name in new[] { "BodyId", "BodyText", "Dot", "HasDot", "CanMove", "MovedByText",
				"GroupId", "Name", "FileNameText", "HasOwnName" })
			{
				RaisePropertyChanged(name);
			}
		}
	}
}
