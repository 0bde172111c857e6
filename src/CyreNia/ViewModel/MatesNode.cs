namespace CyreNia.ViewModel
{
	/// <summary>
	/// Every mate in the assembly, for reference.
	/// </summary>
	public sealed class MatesNode : RigTreeNode
	{
		public MatesNode(ModelViewModel owner) : base(owner) { }

		public override string Identity { get { return "mates"; } }
		public override string Title { get { return "Mates"; } }
		public override string Icon { get { return "LinkVariant"; } }

		public override string Subtitle
		{
			get
			{
				// While mates are unused, HasMates tells mates that are switched off apart from
				// mates that couldn't be read.
				if (!Owner.UsesMates) return Owner.HasMates ? "Not used" : "Couldn't be read";
				return Owner.MatesCountText;
			}
		}

		/// <summary>
		/// The mates are dimmed when they aren't used, so the body list stays where the eye goes.
		/// </summary>
		public override bool IsDim { get { return !Owner.UsesMates; } }

		/// <summary>
		/// What is wrong with the mates, while they are used.
		/// </summary>
		public override string WarningText
		{
			get
			{
				// An unused, dimmed mates row never shows a warning, so it draws no alert.
				if (!Owner.UsesMates) return string.Empty;
				return Owner.MatesProblemsText;
			}
		}

		public ModelViewModel Model { get { return Owner; } }
	}
}
