using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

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
		}

		#endregion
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
	}
}
