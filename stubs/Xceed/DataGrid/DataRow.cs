// Stand-in for the Xceed DataGrid's DataRow (not the real library, which is not served here).
// Written from how Contours uses it: a row container (a WPF DataGridRow) whose PrepareContainer and
// ClearContainer overrides are told when it takes an item and when it lets it go.
using System.Windows.Controls;

namespace Xceed.Wpf.DataGrid
{
    public class DataRow : DataGridRow
    {
        // Called by DataGridControl once the row shows the item (its DataContext is the item).
        protected virtual void PrepareContainer(DataGridContext dataGridContext, object item)
        {
        }

        // Called by DataGridControl before the row lets its item go (its DataContext is still the item).
        protected virtual void ClearContainer()
        {
        }

        internal void Prepare(DataGridContext dataGridContext, object item)
        {
            PrepareContainer(dataGridContext, item);
        }

        internal void Clear()
        {
            ClearContainer();
        }
    }
}
