using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using GalaSoft.MvvmLight.CommandWpf;
using CyreNia.Model;

namespace CyreNia.ViewModel
{
	/// <summary>
	/// A part list group in the tree: a subassembly from the file, a model, or a user group.
	///
	/// One representation for the three, because they behave alike in the tree: each holds parts and
	/// heads the rows under it. What differs is how parts are added and how the group is named.
	/// </summary>
	public sealed class PartGroupNode : RigTreeNode
	{
		/// <summary>
		/// These prefix a group's key in each node's identity, so the kinds of group don't collide
		/// with each other or with a part.
		/// </summary>
		internal const string IdentityPrefix = "group:";
		/// <summary>
		/// Three prefixes, so a user group, a model and a subassembly with the same key still get
		/// distinct identities.
		/// </summary>
		internal const string UserIdentityPrefix = "usergroup:";
		internal const string ModelIdentityPrefix = "model:";

		public PartGroupNode(ModelViewModel owner, PartListEntry entry, bool expanded) : base(owner)
		{
			Entry = entry;
			// Sets the starting state without calling NoteExpanded, so building a node doesn't
			// report an expansion back to the view model.
			StartExpanded(expanded);

			Parts = new ObservableCollection<PartNode>();
			AddTickedCommand = new RelayCommand(AddTicked, CanAddTicked);
			UngroupCommand = new RelayCommand(Ungroup);
			ShowOnlyCommand = new RelayCommand(ShowOnly);
			NewBodyCommand = new RelayCommand(NewBody, CanNewBody);

			// Only a model's group gets a card. Subtitle checks IsModel before it reads Card.
			if (IsModel) Card = owner.ModelCardFor(entry.Group.ModelNumber);
		}

		public PartListEntry Entry { get; private set; }

		/// <summary>
		/// The node's key for an entry: the one place that mapping lives.
		/// </summary>
		public static string IdentityOf(PartListEntry entry)
		{
			// User group 4 gives "usergroup:4"; model 2 gives "model:2"; anything else uses the
			// subassembly's key.
			if (entry.IsUserGroup) return UserIdentityPrefix + entry.UserGroup.Id;
			return entry.Group.IsModel ? ModelIdentityPrefix + entry.Group.ModelNumber : IdentityPrefix + entry.Group.Key;
		}

		public override string Identity { get { return IdentityOf(Entry); } }

		public bool IsUserGroup { get { return Entry.IsUserGroup; } }
		/// <summary>
		/// A user group's entry may have no Group, so the null check keeps IsModel false for it.
		/// Anything neither user group nor model is a subassembly.
		/// </summary>
		public bool IsModel { get { return Entry.Group != null && Entry.Group.IsModel; } }
		public bool IsSubassembly { get { return !IsUserGroup && !IsModel; } }

		/// <summary>
		/// The model's card, for a model's group. Null for the others.
		/// </summary>
		public ModelCard Card { get; private set; }
		public bool IsChoosable { get { return true; } }

		public RigPartGroup UserGroup { get { return Entry.UserGroup; } }
		public override string Title
		{
			get
			{
				// A subassembly shows the name given in the rig over the file's.
				if (IsSubassembly) return OwnName ?? Entry.Name;
				if (IsModel)
				{
					string name = Owner.ModelNameOf(Entry.Group.ModelNumber);
					// An empty model name falls back to the entry's name.
					return name.Length > 0 ? name : Entry.Name;
				}
				if (!IsUserGroup) return Entry.Name;
				// A blank user-group name shows "(no name)" here, while Name still returns the
				// blank.
				return UserGroup.Name.Trim().Length > 0 ? UserGroup.Name : "(no name)";
			}
		}

		private string OwnName
		{
			// Null means the rig holds no name of its own for the group, and so does a missing
			// rig. HasOwnName and FileNameText rely on that null.
			get { return IsSubassembly && Owner.Rig != null ? Owner.Rig.GroupNameOf(Entry.Group.Key) : null; }
		}
		public override string Icon { get { return IsUserGroup ? "FolderOutline" : (IsModel ? "CubeOutline" : "PackageVariantClosed"); } }

		/// <summary>
		/// The header above its parts, not one of them.
		/// </summary>
		public override bool IsHeader { get { return true; } }

		public override string Subtitle
		{
			// A model whose card has a problem reads "Not opened" instead of its part count.
			get { return IsModel && Card.HasProblem ? "Not opened" : Entry.Keys.Count + (Entry.Keys.Count == 1 ? " part" : " parts"); }
		}

		protected override System.Collections.Generic.IEnumerable<string> EyeKeys { get { return Entry.Keys; } }

		/// <summary>
		/// How deep in the tree the group sits, held on the entry.
		/// </summary>
		public int Depth
		{
			get { return Entry.Depth; }
		}

		/// <summary>
		/// Computed from the entry's Depth, not from the base TreeDepth.
		/// </summary>
		public System.Windows.Thickness Indent { get { return new System.Windows.Thickness(TreeIndentPx * Depth, 0, 0, 0); } }

		/// <summary>
		/// The group's name: a user group's own, or for a subassembly the name given in the tree,
		/// written to the rig. Clearing a subassembly's name brings the file's back.
		/// </summary>
		public string Name
		{
			// A model's name comes from the entry and can't be set; the setter ignores it.
			get { return IsUserGroup ? UserGroup.Name : (IsSubassembly ? OwnName ?? string.Empty : Entry.Name); }
			set
			{
				if (IsUserGroup) UserGroup.Name = value ?? string.Empty;
				else if (IsSubassembly && Owner.Rig != null) Owner.Rig.SetGroupName(Entry.Group.Key, value);
			}
		}

		/// <summary>
		/// What the name box shows where there is no name: the file's own, which typing replaces and
		/// clearing restores.
		/// </summary>
		public string NameHint { get { return "Name (file: " + Entry.Name + ")"; } }

		/// <summary>
		/// A subassembly only: whether the name is the user's rather than the file's.
		/// </summary>
		public bool HasOwnName { get { return OwnName != null; } }

		/// <summary>
		/// What the file calls a subassembly, where the user has given it a name of its own.
		/// </summary>
		public string FileNameText { get { return !HasOwnName ? string.Empty : "In the file: " + Entry.Name; } }

		/// <summary>
		/// Whether the group's header should take the keyboard when it opens in editing.
		/// </summary>
		public bool TakesNameFocus { get; set; }

		public ObservableCollection<PartNode> Parts { get; private set; }
		public bool IsEmpty { get { return Entry.Keys.Count == 0; } }
		public RelayCommand AddTickedCommand { get; private set; }
		public RelayCommand UngroupCommand { get; private set; }
		public RelayCommand ShowOnlyCommand { get; private set; }
		private void ShowOnly() { ToggleShowOnly(); }

		/// <summary>The group's parts, made into a new body. Not offered for a model.</summary>
		public RelayCommand NewBodyCommand { get; private set; }
		private bool CanNewBody() { return !IsModel && Owner.CanNewBodyFrom(Entry.Keys); }
		/// <summary>
		/// The keys are copied into a new list for the body, which is named after the group's
		/// title. IsModel is checked again because the command can run without CanExecute being
		/// asked.
		/// </summary>
		private void NewBody() { if (!IsModel) Owner.NewBodyFrom(Entry.Keys.ToList(), Title); }

		/// <summary>Only a user group takes ticked parts or is ungrouped.</summary>
		private bool CanAddTicked() { return IsUserGroup && Owner.TickedCount > 0; }
		/// <summary>
		/// The user-group check is repeated here for the same reason as in NewBody.
		/// </summary>
		private void AddTicked() { if (IsUserGroup) Owner.AddTickedToGroup(UserGroup); }
		private void Ungroup() { if (IsUserGroup) Owner.Ungroup(UserGroup); }

		public override void Refresh()
		{
			base.Refresh();
			// ShowOnlyText is raised too, since what is shown can change along with the name.
			foreach (string name in new[] { "Name", "HasOwnName", "FileNameText", "ShowOnlyText" }) RaisePropertyChanged(name);
			AddTickedCommand.RaiseCanExecuteChanged();
			NewBodyCommand.RaiseCanExecuteChanged();
			// Only a model's group has a card whose remove command needs re-querying.
			if (Card != null) Card.RemoveCommand.RaiseCanExecuteChanged();
		}
	}
}
