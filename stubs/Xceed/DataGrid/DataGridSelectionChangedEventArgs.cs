// Stand-in for the Xceed DataGrid's DataGridSelectionChangedEventArgs (not the real library, which is not served
// here). Written from how Contours uses it: SelectionInfos lists what each selection change added and removed.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Xceed.Wpf.DataGrid
{
    public class DataGridSelectionChangedEventArgs : EventArgs
    {
        internal DataGridSelectionChangedEventArgs(IList<SelectionInfo> selectionInfos)
        {
            SelectionInfos = new ReadOnlyCollection<SelectionInfo>(selectionInfos);
        }

        public IList<SelectionInfo> SelectionInfos { get; private set; }
    }
}
