// Stand-in for the Xceed WPF Toolkit's PropertyGrid ItemsSourceAttribute (not the real library, which is not served
// here). Written from how Contours calls it: [ItemsSource(typeof(SomeIItemsSource))] on a property.
using System;

namespace Xceed.Wpf.Toolkit.PropertyGrid.Attributes
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public class ItemsSourceAttribute : Attribute
    {
        public ItemsSourceAttribute(Type type)
        {
            Type = type;
        }

        // The IItemsSource class that lists the property's choices.
        public Type Type { get; private set; }
    }
}
