/*
 * Supplies the property grid with a fixed list of four homing choices, each stored as an integer
 * code 0 to 3 with its label.
 */
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;

namespace CyreNia.Model
{
	public class K46HomingMethods : IItemsSource
	{
		#region IItemsSource implementation

		public ItemCollection GetValues()
		{
			ItemCollection collection = new ItemCollection();
			collection.Add(0, "Hardstop");
			collection.Add(1, "Hardstop on powerup");
			collection.Add(2, "Sensor");
			collection.Add(3, "Sensor on powerup");
			return collection;
		}

		#endregion
	}
}
