// Stand-in for the Xceed DataGrid's SelectionInfo (not the real library, which is not served here).
// Written from how Contours uses it: the items a selection change added and removed, read by Count and index.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Xceed.Wpf.DataGrid
{
    public class SelectionInfo
    {
        internal SelectionInfo(DataGridContext dataGridContext, IList addedItems, IList removedItems)
        {
            DataGridContext = dataGridContext;
            AddedItems = Copy(addedItems);
            RemovedItems = Copy(removedItems);
        }

        public DataGridContext DataGridContext { get; private set; }

        public IList<object> AddedItems { get; private set; }

        public IList<object> RemovedItems { get; private set; }

        private static IList<object> Copy(IList items)
        {
            List<object> copy = new List<object>();
            if (items != null)
            {
                foreach (object item in items)
                {
                    copy.Add(item);
                }
            }
            return new ReadOnlyCollection<object>(copy);
        }
    }
}
