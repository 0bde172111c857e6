/*
 * Code-behind for the record editor. It binds the data grid to the recorded points from the data
 * service and passes grid key and selection events to the view model's commands. Tab key-up moves
 * focus downward instead of using the default tab order.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CommonServiceLocator;
using CyreNia.Services;
using CyreNia.ViewModel;

namespace CyreNia.View
{
	/// <summary>
	/// Interaction logic for RecordEditView.xaml
	/// </summary>
	public partial class RecordEditView : UserControl
	{
		#region Ctor

		public RecordEditView()
		{
			InitializeComponent();
			// In the designer, the service locator is skipped and no items are bound.
			if (!DesignerProperties.GetIsInDesignMode(this))
			{
				DataPointDataGrid.ItemsSource = ServiceLocator.Current.GetInstance<IDataService>().RecordedPoints;
			}
		}

		#endregion
		/// <summary>
		/// Marks the key handled only when focus actually moved down, so a failed move leaves
		/// normal Tab handling in place.
		/// </summary>
		private void UIElement_OnPreviewKeyUp(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Tab)
			{
				var arguments = new TraversalRequest(FocusNavigationDirection.Down);
				var focusedElement = Keyboard.FocusedElement as UIElement;

				if (focusedElement != null)
				{
					bool moveFocus = focusedElement.MoveFocus(arguments);
					if (moveFocus)
					{
						e.Handled = true;
					}
				}
			}
		}

		// The grid hears the editor's keys first; the editor decides what they do to the points.
		private void DataPointDataGrid_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			var edit = DataContext as RecordEditViewModel;
			if (edit != null)
			{
				edit.GridPreviewKeyDownCommand.Execute(e);
			}
		}

		// The chart's selection follows the grid's.
		private void DataPointDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			var edit = DataContext as RecordEditViewModel;
			if (edit != null)
			{
				edit.SelectionChangedCommand.Execute(e);
			}
		}
	}
}
