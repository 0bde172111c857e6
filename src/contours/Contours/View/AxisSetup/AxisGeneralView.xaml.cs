using System.Windows.Controls;

namespace CyreNia.View.AxisSetup
{
    /// <summary>
    /// Interaction logic for AxisGeneralView.xaml
    /// </summary>
    public partial class AxisGeneralView : UserControl
    {
        public AxisGeneralView()
        {
            // Loads the layout and bindings declared in the matching XAML.
            InitializeComponent();
        }
     }
}
