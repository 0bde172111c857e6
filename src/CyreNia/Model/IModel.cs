namespace CyreNia.Model
{
	/// <summary>
	/// Marks the top-level objects of the data model.
	/// </summary>
	public interface IModel
	{
	}
}
