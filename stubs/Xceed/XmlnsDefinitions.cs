// Stand-in for the XAML namespaces of the Xceed WPF Toolkit and Xceed DataGrid (not the real libraries, which
// are not served here). Written from the XAML in Contours: xctk: holds DoubleUpDown, xcdg: holds CellEditor and
// CellEditorBinding.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]
[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/datagrid", "Xceed.Wpf.DataGrid")]
