// Stand-in for the Xceed DataGrid's DataGridContext (not the real library, which is not served here).
// Written from how Contours uses it: SelectedItems is the grid's live selection; adding or removing an item
// selects or unselects its row.
using System.Collections.Generic;

namespace Xceed.Wpf.DataGrid
{
    public class DataGridContext
    {
        private readonly SelectedItemsList selectedItems;

        internal DataGridContext(DataGridControl dataGridControl)
        {
            DataGridControl = dataGridControl;
            selectedItems = new SelectedItemsList(dataGridControl);
        }

        public DataGridControl DataGridControl { get; private set; }

        public IList<object> SelectedItems
        {
            get { return selectedItems; }
        }
    }
}
