/*
 * Keeps a data grid's selection and its items' IsSelected flags in step both ways. Selection
 * changes in the grid write IsSelected on the items through reflection. Each row created by the
 * grid listens weakly for IsSelected changes on its item and adds or removes that item in the
 * grid's SelectedItems.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using GalaSoft.MvvmLight.Ioc;
using CommonServiceLocator;
using CyreNia.Model;
using CyreNia.Services;
using Xceed.Wpf.DataGrid;

namespace CyreNia.ViewModel
{
	public class CyreNiaDataGrid : DataGridControl
	{
		#region CTOR
		public CyreNiaDataGrid()
		{
			SelectionChanged += OnSelectionChanged;
			// Registers this grid with the recorded points collection, so the most recently built
			// grid is the one stored there.
			ServiceLocator.Current.GetInstance<IDataService>().RecordedPoints.DataGrid = this;
		}
		#endregion
		#region OnSelectionChanged
		private void OnSelectionChanged(object sender, DataGridSelectionChangedEventArgs e)
		{
			foreach (SelectionInfo info in e.SelectionInfos)
			{
				for (int i = 0; i < info.AddedItems.Count; i++)
				{
					// The property is found by reflection, so any item with a public writable
					// IsSelected is updated and other items are skipped.
					var item = info.AddedItems[i].GetType();
					var prop = item.GetProperty("IsSelected", BindingFlags.Instance | BindingFlags.Public);
					if (prop != null && prop.CanWrite)
					{
						prop.SetValue(info.AddedItems[i], true);
					}

				}
				for (int i = 0; i < info.RemovedItems.Count; i++)
				{
					var prop = info.RemovedItems[i].GetType().GetProperty("IsSelected", BindingFlags.Instance | BindingFlags.Public);
					if (prop != null && prop.CanWrite)
					{
						prop.SetValue(info.RemovedItems[i], false);
					}
				}
			}
		}
	#endregion
		protected override DependencyObject GetContainerForItemOverride()
		{
			// Each row is built as a CyreNiaDataRow so that it can carry the item-to-grid sync.
			return new CyreNiaDataRow();
		}
	}
	public class CyreNiaDataRow : DataRow, IWeakEventListener
	{
		#region Overrides of DataRow
		protected override void PrepareContainer(DataGridContext dataGridContext, object item)
		{
			base.PrepareContainer(dataGridContext, item);
			// Assumes every item is a DataGridPoint; any other type makes this cast throw. A
			// reused row restores the item's stored selection into the grid.
			if (((DataGridPoint) item).IsSelected)
			{
				dataGridContext.SelectedItems.Add(item);
			}
			else
			{
				dataGridContext.SelectedItems.Remove(item);
			}
			// A weak listener means the item's event does not keep this row alive.
			PropertyChangedEventManager.AddListener(item as INotifyPropertyChanged, this, "IsSelected");
		}
		protected override void ClearContainer()
		{
			// At clear time the row's DataContext is still the item it was showing.
			object parent = DataContext;
			PropertyChangedEventManager.RemoveListener(parent as INotifyPropertyChanged, this, "IsSelected");
			var dp = (parent as DataGridPoint);
			// Items that are selected stay in SelectedItems after their row is cleared, so
			// selection survives row recycling.
			if (dp != null && !dp.IsSelected)
			{
				DataGridControl.GetDataGridContext(this).SelectedItems.Remove(parent);
			}
			base.ClearContainer();
		}
		#endregion

		private void UpdateSelectedItems(object item)
			{
				// Any reflection or cast failure below is swallowed, and the selection is left as
				// it was.
				IList<object> selectedItems = DataGridControl.GetDataGridContext(this).SelectedItems;
				// If an error happens we don't want to crash, so warp it
				try
				{
					// If the property is not found just ignore it nothing we can do, and no change is required.
					PropertyInfo p = item.GetType().GetProperty("IsSelected", BindingFlags.Public | BindingFlags.Instance);
					if (p != null && p.CanWrite)
					{
						if ((bool)p.GetValue(item))
						{
							selectedItems.Add(item);
						}
						else
						{
							// Removal is attempted only for items already present in
							// SelectedItems.
							if (selectedItems.Contains(item))
								selectedItems.Remove(item);
						}

					}
				}
				catch (Exception)
				{
				}
			}

		#region IWeakEventListener Members

		public bool ReceiveWeakEvent(System.Type managerType, object sender, EventArgs e)
		{
			if (managerType == typeof(PropertyChangedEventManager))
			{
				UpdateSelectedItems(sender);
			}
			// Every event is reported as handled, including those from other managers.
			return true;
		}
	#endregion

	}
}
