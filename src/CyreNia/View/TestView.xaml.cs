// CyreNia/View/TestView.xaml.cs
using System.Windows.Controls;

namespace CyreNia.View
{
    public partial class TestView : UserControl
    {
        public TestView()
        {
            InitializeComponent();
        }
    }
}
