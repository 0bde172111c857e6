// Stand-in for the Xceed DataGrid's CellEditorBinding (not the real library, which is not served here).
// Written from the XAML in Contours: Value="{xcdg:CellEditorBinding}" inside a CellEditor's EditTemplate binds,
// two-way, to the value of the cell being edited.
using System.Windows;
using System.Windows.Data;

namespace Xceed.Wpf.DataGrid
{
    public class CellEditorBinding : Binding
    {
        public CellEditorBinding()
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(CellEditorHost), 1);
            Path = new PropertyPath(CellEditorHost.ValueProperty);
            Mode = BindingMode.TwoWay;
        }
    }
}
