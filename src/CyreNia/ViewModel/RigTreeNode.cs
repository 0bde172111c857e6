using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using GalaSoft.MvvmLight;

namespace CyreNia.ViewModel
{
	/// <summary>
	/// A row in the model's tree.
	///
	/// The tree reads top to bottom as what the mechanism moves and what it moves with. Ground holds
	/// the parts in no body. Each body is a rigid shape with the joint it moves by. The mates come
	/// last as a list of their own.
	/// </summary>
	public abstract class RigTreeNode : ObservableObject
	{
		/// <summary>
		/// How far each level of the tree is indented. One place, so every kind of row keeps to it.
		/// </summary>
		internal const double TreeIndentPx = 12;

		/// <summary>
		/// Stable across rebuilds where the thing itself is stable, so a row keeps its place when the
		/// tree is built again.
		/// </summary>
		public abstract string Identity { get; }
		public abstract string Title { get; }

		private bool isSelected;
		private bool isExpanded;

		protected RigTreeNode(ModelViewModel owner)
		{
			Owner = owner;
			Children = new ObservableCollection<RigTreeNode>();
		}

		protected ModelViewModel Owner { get; private set; }

		/// <summary>
		/// One children collection for every node, so fetched ones attach without looking at what
		/// kind of node they hang under.
		/// </summary>
		public ObservableCollection<RigTreeNode> Children { get; private set; }

		/// <summary>
		/// The gloss the row shows under its title: what the node is, in its own terms.
		/// </summary>
		public virtual string Subtitle { get { return string.Empty; } }

		/// <summary>
		/// The plainer gloss the tree shows. Defaults to the same line.
		/// </summary>
		public virtual string Detail { get { return Subtitle; } }

		/// <summary>
		/// Depth in the tree, set where a node is built. The indent is computed from it here.
		/// </summary>
		public int TreeDepth { get; internal set; }

		/// <summary>
		/// Each level adds 12 px, so a row at depth 2 is indented 24 px.
		/// </summary>
		public Thickness TreeIndent { get { return new Thickness(TreeIndentPx * TreeDepth, 0, 0, 0); } }

		/// <summary>
		/// The material glyph a row presents itself with.
		/// </summary>
		public virtual string Icon { get { return "Circle"; } }

		/// <summary>
		/// The row's identity colour, carried on the node itself. Null where the row has none.
		/// </summary>
		public virtual System.Windows.Media.Brush Dot { get { return null; } }
		/// <summary>
		/// Reads Dot each time. For a subclass that builds its brush on every read, that means a
		/// new brush.
		/// </summary>
		public bool HasDot { get { return Dot != null; } }

		/// <summary>
		/// Whether the row stands for something that nothing drives.
		/// </summary>
		public virtual bool IsNotDriven { get { return false; } }
		/// <summary>
		/// The one thing about the row that wants attention. Empty when there is nothing to say.
		/// </summary>
		public virtual string WarningText { get { return string.Empty; } }
		public bool HasWarning { get { return WarningText.Length > 0; } }
		/// <summary>
		/// A row alerts on a warning, on being not driven, or on both.
		/// </summary>
		public bool HasAlert { get { return HasWarning || IsNotDriven; } }

		/// <summary>
		/// Rows drawn dimmed, so the body list reads as the mechanism.
		/// </summary>
		public virtual bool IsDim { get { return false; } }

		/// <summary>
		/// A row that is only a heading for the rows under it, and doesn't stand for a part or a body
		/// or anything else in the rig.
		/// </summary>
		public virtual bool IsHeader { get { return false; } }

		/// <summary>
		/// The part keys a node's eye stands for. A node with nothing to show has no eye into it.
		/// </summary>
		protected virtual IEnumerable<string> EyeKeys { get { return null; } }

		/// <summary>
		/// Lets other code in the assembly reach a node's keys without overriding EyeKeys.
		/// </summary>
		internal IEnumerable<string> PartKeys { get { return EyeKeys; } }

		/// <summary>Whether the node carries an eye, drawn for a row that can be shown or hidden.</summary>
		public bool HasEye
		{
			get
			{
				IEnumerable<string> keys = EyeKeys;
				// Null and empty both mean no eye.
				return keys != null && keys.Any();
			}
		}

		/// <summary>
		/// Whether what the node stands for is drawn, or null when its parts are split between
		/// shown and hidden. Setting it acts on `PartKeys`.
		/// </summary>
		public bool? Shown
		{
			get
			{
				IEnumerable<string> keys = EyeKeys;
				// A node with no keys always reads as shown.
				return keys == null ? true : Owner.ShownState(keys);
			}
			set
			{
				IEnumerable<string> keys = EyeKeys;
				// A node with no keys ignores the set and raises nothing.
				if (keys == null) return;

				bool? state = Owner.ShownState(keys);
				// From a mixed state, any click shows everything. Otherwise everything is shown
				// unless the value is false, so a null from a three-state box shows too.
				Owner.SetShown(keys, !state.HasValue || value != false);
				// Raised after SetShown, so the eye reads the new state rather than its own value.
				RaisePropertyChanged("Shown");
			}
		}

		/// <summary>
		/// The view model calls this for every node when it settles a view, since what is shown can
		/// change without the eye asking for anything.
		/// </summary>
		public void RefreshEye()
		{
			RaisePropertyChanged("Shown");
			RaisePropertyChanged("ShowOnlyText");
		}

		/// <summary>
		/// What the command on an eye's right-click menu reads as.
		/// </summary>
		public string ShowOnlyText
		{
			get { return Owner.IsShowingOnly(EyeKeys) ? "Show the rest again" : "Show only these"; }
		}

		protected void ToggleShowOnly()
		{
			IEnumerable<string> keys = EyeKeys;
			if (keys == null) return;

			// The same command either shows only these keys or undoes a show-only already on them.
			if (Owner.IsShowingOnly(keys)) Owner.ShowTheRest();
			else Owner.ShowOnly(keys, Title);
		}

		/// <summary>
		/// Sets how a node opens without going through `NoteExpanded`.
		/// </summary>
		protected void StartExpanded(bool value) { isExpanded = value; }

		/// <summary>
		/// Selection drives the detail grids: choosing a row hands it to the view model.
		/// </summary>
		public bool IsSelected
		{
			get { return isSelected; }
			set
			{
				// Set returns false when nothing changed, so re-selecting a row doesn't choose it
				// again. Deselecting never tells the view model.
				if (!Set(ref isSelected, value, "IsSelected")) return;
				if (value) Owner.Choose(this);
			}
		}

		public bool IsExpanded
		{
			get { return isExpanded; }
			// NoteExpanded is called only on a real change, and never for the starting state set
			// by StartExpanded.
			set { if (Set(ref isExpanded, value, "IsExpanded")) Owner.NoteExpanded(this, value); }
		}

		/// <summary>
		/// Everything a node presents can change without its identity changing, so the row asks for
		/// its bindings to be read again.
		/// </summary>
		public virtual void Refresh()
		{
			// The names every node shares. Subclasses raise their own extras after calling this.
			foreach (string name in new[] { "Title", "Subtitle", "Detail", "Icon", "IsNotDriven",
				"WarningText", "HasWarning", "HasAlert", "IsDim", "HasEye", "Shown" })
			{
				RaisePropertyChanged(name);
			}
		}
	}
}
