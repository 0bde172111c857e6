using System.ComponentModel;
using System.Windows.Controls;
using CommonServiceLocator;
using CyreNia.Services;
using CyreNia.ViewModel;

namespace CyreNia.View
{
	/// <summary>
	/// The Create page: the show tree, the time chart, the path of an axis group and the points of the take
	/// being edited, each bound to the view model the locator holds for it.
	/// </summary>
	public partial class CreateView : UserControl
	{
		public CreateView()
		{
			InitializeComponent();
			if (DesignerProperties.GetIsInDesignMode(this))
			{
				return;
			}

			PathViewModel path = ServiceLocator.Current.GetInstance<PathViewModel>();
			ShowTree.DataContext = ServiceLocator.Current.GetInstance<ShowsViewModel>();
			PathBar.DataContext = path;
			ChartArea.DataContext = path;
			TimeChart.DataContext = ServiceLocator.Current.GetInstance<CreateChartManager>();
			Points.ItemsSource = ServiceLocator.Current.GetInstance<IDataService>().RecordedPoints;
		}
	}
}
