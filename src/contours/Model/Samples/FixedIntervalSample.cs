using System.Runtime.Serialization;

namespace CyreNia.Model
{
	/// <summary>
	/// A series at a fixed frequency, with the marker interval the property grid offers for it.
	/// </summary>
	[DataContract(Namespace = "")]
	public class FixedIntervalSample : FrequencySample
	{
	}
}
