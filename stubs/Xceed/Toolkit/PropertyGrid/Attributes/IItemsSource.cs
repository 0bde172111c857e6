// Stand-in for the Xceed WPF Toolkit's PropertyGrid IItemsSource (not the real library, which is not served here).
// Written from how Contours calls it: a class named by ItemsSourceAttribute hands out the values a property may take.
namespace Xceed.Wpf.Toolkit.PropertyGrid.Attributes
{
    public interface IItemsSource
    {
        ItemCollection GetValues();
    }
}
