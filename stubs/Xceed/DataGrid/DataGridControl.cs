// Stand-in for the Xceed DataGrid's DataGridControl (not the real library, which is not served here).
// Written from how Contours uses it: a WPF DataGrid whose rows may be DataRow containers (their PrepareContainer
// and ClearContainer are called as items come and go), whose SelectionChanged hands SelectionInfos built from the
// WPF selection change, whose DataGridContext is found with GetDataGridContext, and whose DefaultCellEditors
// (keyed by value type) edit the cells of the generated columns of that type.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Xceed.Wpf.DataGrid
{
    public class DataGridControl : System.Windows.Controls.DataGrid
    {
        // Inherited, so that rows, cells and editors below the grid find the grid's context.
        private static readonly DependencyProperty DataGridContextProperty = DependencyProperty.RegisterAttached(
            "DataGridContext", typeof(DataGridContext), typeof(DataGridControl),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));

        private readonly DataGridContext context;
        private readonly Dictionary<Type, CellEditor> defaultCellEditors = new Dictionary<Type, CellEditor>();

        public DataGridControl()
        {
            context = new DataGridContext(this);
            SetValue(DataGridContextProperty, context);
        }

        // Hides the WPF SelectionChanged: raised after it, with the same change as one SelectionInfo.
        public new event EventHandler<DataGridSelectionChangedEventArgs> SelectionChanged;

        // Cell editors by the type of value they edit (XAML: x:Key="{x:Type sys:Double}").
        public Dictionary<Type, CellEditor> DefaultCellEditors
        {
            get { return defaultCellEditors; }
        }

        public static DataGridContext GetDataGridContext(DependencyObject container)
        {
            if (container == null)
            {
                throw new ArgumentNullException("container");
            }
            return (DataGridContext)container.GetValue(DataGridContextProperty);
        }

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            EventHandler<DataGridSelectionChangedEventArgs> handler = SelectionChanged;
            if (handler != null)
            {
                SelectionInfo info = new SelectionInfo(context, e.AddedItems, e.RemovedItems);
                handler(this, new DataGridSelectionChangedEventArgs(new[] { info }));
            }
        }

        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);
            DataRow row = element as DataRow;
            if (row != null && item != CollectionView.NewItemPlaceholder)
            {
                // Set on the row itself too, so that it is found even while the row is out of the visual tree.
                row.SetValue(DataGridContextProperty, context);
                row.Prepare(context, item);
            }
        }

        protected override void ClearContainerForItemOverride(DependencyObject element, object item)
        {
            DataRow row = element as DataRow;
            if (row != null && item != CollectionView.NewItemPlaceholder)
            {
                row.Clear();
                row.ClearValue(DataGridContextProperty);
            }
            base.ClearContainerForItemOverride(element, item);
        }

        // A generated column whose value type has a default cell editor shows the value as text and edits it
        // with the editor's EditTemplate.
        protected override void OnAutoGeneratingColumn(DataGridAutoGeneratingColumnEventArgs e)
        {
            CellEditor editor = EditorFor(e.PropertyType);
            if (editor != null && editor.EditTemplate != null && e.Column != null)
            {
                e.Column = CellEditorHost.CreateColumn(e.Column, e.PropertyName, editor.EditTemplate);
            }
            base.OnAutoGeneratingColumn(e);
        }

        private CellEditor EditorFor(Type valueType)
        {
            if (valueType == null)
            {
                return null;
            }
            CellEditor editor;
            if (defaultCellEditors.TryGetValue(valueType, out editor))
            {
                return editor;
            }
            Type underlying = Nullable.GetUnderlyingType(valueType);
            if (underlying != null && defaultCellEditors.TryGetValue(underlying, out editor))
            {
                return editor;
            }
            return null;
        }
    }
}
