/*
 * Code-behind for the axis controller view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace CyreNia.View.AxisSetup
{
    public partial class AxisControllerView : UserControl
    {
        public AxisControllerView()
        {
            InitializeComponent();
        }
    }
}
