// Stand-in for the Xceed WPF Toolkit's PropertyGrid Item (not the real library, which is not served here).
// Written from how Contours calls it: one choice of an IItemsSource, a value and the text shown for it.
namespace Xceed.Wpf.Toolkit.PropertyGrid.Attributes
{
    public class Item
    {
        public object Value { get; set; }

        public string DisplayName { get; set; }

        public override string ToString()
        {
            return DisplayName;
        }
    }
}
