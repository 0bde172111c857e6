namespace CyreNia.Model
{
	/// <summary>
	/// Whether an axis group can make a path, and what it lacks when it can't.
	/// </summary>
	public enum AxisGroupState
	{
		/// <summary>X and Y are set, each axis once.</summary>
		Ready,

		/// <summary>No axis is set for X.</summary>
		NeedsX,

		/// <summary>No axis is set for Y.</summary>
		NeedsY,

		/// <summary>One axis is set for two of the directions.</summary>
		AxisUsedTwice
	}
}
