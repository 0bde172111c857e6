/*
 * A heading row in the model tree that holds the mates node and shows the mate count it was built
 * with, dimmed while the mates aren't used.
 */
using System.Globalization;

namespace CyreNia.ViewModel
{
	/// <summary>
	/// The heading holding every mate, with their count.
	/// </summary>
	public sealed class MateListNode : RigTreeNode
	{
		public const string ListIdentity = "allmates";

		public MateListNode(ModelViewModel owner, MatesNode mates, int count) : base(owner)
		{
			Mates = mates;
			Count = count;
		}

		public MatesNode Mates { get; private set; }
		public int Count { get; private set; }

		public override string Identity { get { return ListIdentity; } }
		public override string Title { get { return "All mates"; } }
		public override string Icon { get { return "FolderOutline"; } }
		/// <summary>
		/// The count is fixed at construction, so a new number of mates shows only when the node is
		/// built again.
		/// </summary>
		public override string Subtitle { get { return Count.ToString(CultureInfo.CurrentCulture); } }
		public override bool IsDim { get { return !Owner.UsesMates; } }
	}
}
