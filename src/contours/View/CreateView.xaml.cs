using System.ComponentModel;
using System.Windows.Controls;
using CommonServiceLocator;
using CyreNia.Behaviour;
using CyreNia.ViewModel;

namespace CyreNia.View
{
	/// <summary>
	/// The Create page: the show tree and the show's video, the time chart with its live update card and zoom bar,
	/// the path of an axis group, and the take being recorded or edited, each bound to the view model the locator
	/// holds for it.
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
			new TreeDragAndDropBehavior().Attach(ShowTree);
			PathBar.DataContext = path;
			ChartArea.DataContext = path;
			TimeChart.DataContext = ServiceLocator.Current.GetInstance<CreateChartManager>();
			MainViewModel main = ServiceLocator.Current.GetInstance<MainViewModel>();
			TakeBar.DataContext = main;
			Take.DataContext = main;
			PlayBar.DataContext = ServiceLocator.Current.GetInstance<ShowPlayer>();
			TimelineViewModel timeline = ServiceLocator.Current.GetInstance<TimelineViewModel>();
			PaneBar.DataContext = timeline;
			Timeline.DataContext = timeline;
			Live.DataContext = ServiceLocator.Current.GetInstance<LiveUpdateViewModel>();
			Video.DataContext = ServiceLocator.Current.GetInstance<VideoPlayerViewModel>();
		}
	}
}
