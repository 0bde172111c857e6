using System.Collections.Generic;
using CyreNia.Model;

namespace CyreNia.Generate.ModelBuilder
{
	/// <summary>
	/// The validated outcome of one dialog exchange: the rig the answer formed, the validation
	/// problems of the reply, and the axes the reply added.
	/// </summary>
	public sealed class RigSpecResult
	{
		/// <summary>
		/// The lists are kept as given, not copied, so changes the caller makes later show here.
		/// </summary>
		internal RigSpecResult(ModelRig rig, IList<string> problems, IList<AxisInfo> newAxes)
		{
			Rig = rig;
			Problems = problems;
			NewAxes = newAxes;
		}

		public ModelRig Rig { get; private set; }
		public IList<string> Problems { get; private set; }

		/// <summary>The axes created by the reply.</summary>
		public IList<AxisInfo> NewAxes { get; private set; }
	}
}
