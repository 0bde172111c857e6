using System.Windows.Controls;

namespace CyreNia.View.AxisSetup
{
    /// <summary>
    /// Interaction logic for AxisHomingView.xaml
    /// </summary>
    public partial class AxisHomingView : UserControl
    {
       public AxisHomingView()
        {
            // Loads the layout and bindings declared in the matching XAML.
            InitializeComponent();
        }
    }
}
