// Stand-in for the Xceed WPF Toolkit's PropertyGrid CategoryOrderAttribute (not the real library, which is not
// served here). Written from how Contours calls it: a class derives from it and passes (category name, order).
using System;

namespace Xceed.Wpf.Toolkit.PropertyGrid.Attributes
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class CategoryOrderAttribute : Attribute
    {
        public CategoryOrderAttribute(string name, int order)
        {
            Category = name;
            Order = order;
        }

        public string Category { get; private set; }

        public int Order { get; private set; }
    }
}
