// Part of the stand-in for the Xceed DataGrid (not the real library, which is not served here): what a cell
// being edited with a CellEditor holds. Its Value is bound two-way to the row item's property and it shows the
// editor's EditTemplate, where CellEditorBinding finds it.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace Xceed.Wpf.DataGrid
{
    internal class CellEditorHost : ContentControl
    {
        internal static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            "Value", typeof(object), typeof(CellEditorHost), new FrameworkPropertyMetadata(null));

        public CellEditorHost()
        {
            Focusable = false;
            IsTabStop = false;
            Loaded += OnLoaded;
        }

        public object Value
        {
            get { return GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        // The template column a generated column becomes: text to read, the editor to edit.
        internal static DataGridTemplateColumn CreateColumn(DataGridColumn generated, string propertyName, DataTemplate editTemplate)
        {
            FrameworkElementFactory text = new FrameworkElementFactory(typeof(TextBlock));
            text.SetBinding(TextBlock.TextProperty, new Binding(propertyName) { Mode = BindingMode.OneWay });
            text.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            DataTemplate cellTemplate = new DataTemplate();
            cellTemplate.VisualTree = text;

            FrameworkElementFactory host = new FrameworkElementFactory(typeof(CellEditorHost));
            host.SetBinding(ValueProperty, new Binding(propertyName) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            host.SetBinding(ContentControl.ContentProperty, new Binding());
            host.SetValue(ContentControl.ContentTemplateProperty, editTemplate);
            DataTemplate editingTemplate = new DataTemplate();
            editingTemplate.VisualTree = host;

            DataGridTemplateColumn column = new DataGridTemplateColumn();
            column.Header = generated.Header;
            column.SortMemberPath = propertyName;
            column.IsReadOnly = generated.IsReadOnly;
            column.CellTemplate = cellTemplate;
            column.CellEditingTemplate = editingTemplate;
            return column;
        }

        // Editing starts in the editor.
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (!IsKeyboardFocusWithin)
            {
                MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
            }
        }
    }
}
