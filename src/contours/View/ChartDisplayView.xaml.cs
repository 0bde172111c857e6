using System.Windows.Controls;

namespace CyreNia.View
{
	/// <summary>
	/// Interaction logic for ChartDisplayView.xaml
	/// </summary>
	public partial class ChartDisplayView : UserControl
	{
		/// <summary>
		/// Nothing beyond loading the XAML is done here.
		/// </summary>
		public ChartDisplayView()
		{
			InitializeComponent();
		}

	}
}
