// Stand-in for the Xceed WPF Toolkit's PropertyGrid ItemCollection (not the real library, which is not served here).
// Written from how Contours calls it: Add(value) and Add(value, displayName) build the list of choices.
using System.Collections.Generic;
using System.Globalization;

namespace Xceed.Wpf.Toolkit.PropertyGrid.Attributes
{
    public class ItemCollection : List<Item>
    {
        // The value's own text is shown for it. (An Item given here is added as it is.)
        public void Add(object value)
        {
            Item item = value as Item;
            if (item != null)
            {
                base.Add(item);
                return;
            }
            Add(value, value == null ? string.Empty : System.Convert.ToString(value, CultureInfo.CurrentCulture));
        }

        public void Add(object value, string displayName)
        {
            base.Add(new Item { Value = value, DisplayName = displayName });
        }
    }
}
