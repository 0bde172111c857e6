using System.Runtime.Serialization;
using GalaSoft.MvvmLight;

namespace CyreNia.Model
{
	/// <summary>
	/// The default appearance of the axis and record charts, kept with the project.
	/// </summary>
	[DataContract(Namespace = "")]
	public class ChartProperties : ObservableObject
	{
		/// <summary>
		/// Initialises new chart properties, as a copy of others or with the defaults.
		/// </summary>
		/// <param name="chartProperties">The properties to copy, or null.</param>
		public ChartProperties(ChartProperties chartProperties)
		{
		}
	}
}
