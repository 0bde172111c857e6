/*
 * A video player control that exposes two dependency properties, IsPopoutHost (default false) and
 * SurfaceMaxSize (default 200.0), so host views can set or bind them. The code-behind does nothing
 * else beyond loading the component.
 */
using System.Windows;
using System.Windows.Controls;

namespace CyreNia.View
{
    /// <summary>
    /// Interaction logic for VideoPlayerView.xaml
    /// </summary>
    public partial class VideoPlayerView : UserControl
    {
        public VideoPlayerView()
        {
            InitializeComponent();
        }

        public bool IsPopoutHost
        {
            get => (bool)GetValue(IsPopoutHostProperty);
            set => SetValue(IsPopoutHostProperty, value);
        }

        public double SurfaceMaxSize
        {
            get => (double)GetValue(SurfaceMaxSizeProperty);
            set => SetValue(SurfaceMaxSizeProperty, value);
        }

        public static readonly DependencyProperty IsPopoutHostProperty =
            DependencyProperty.Register(nameof(IsPopoutHost), typeof(bool), typeof(VideoPlayerView), new PropertyMetadata(false));

        /// <summary>
        /// The default must be written as 200.0, because an int literal would fail the
        /// registration's type check against double and throw when the type is initialized.
        /// </summary>
        public static readonly DependencyProperty SurfaceMaxSizeProperty =
            DependencyProperty.Register(nameof(SurfaceMaxSize), typeof(double), typeof(VideoPlayerView), new PropertyMetadata(200.0));
    }
}
