// Stand-in for the Xceed DataGrid's CellEditor (not the real library, which is not served here).
// Written from the XAML in Contours: an entry of DataGridControl.DefaultCellEditors whose EditTemplate edits a
// cell; inside it, {xcdg:CellEditorBinding} is the cell's value.
using System.Windows;

namespace Xceed.Wpf.DataGrid
{
    public class CellEditor
    {
        public DataTemplate EditTemplate { get; set; }
    }
}
