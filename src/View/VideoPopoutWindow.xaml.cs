/*
 * A separate window showing the video player, with a VideoPlayerViewModel resolved from the
 * service locator as its data context. At design time the lookup is skipped, so the designer can
 * load the window without a configured locator.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using CommonServiceLocator;
using CyreNia.ViewModel;

namespace CyreNia.View
{
    /// <summary>
    /// Interaction logic for VideoPopoutWindow.xaml
    /// </summary>
    public partial class VideoPopoutWindow : Window
    {
        public VideoPopoutWindow()
        {
            InitializeComponent();
            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                DataContext = ServiceLocator.Current.GetInstance<VideoPlayerViewModel>();
            }
        }
    }
}
