using System.Windows;
using System.Windows.Controls;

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
        }
    }
}
