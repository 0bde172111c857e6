using System.Windows;
using System.Windows.Controls;

namespace CyreNia.View
{
    /// <summary>
    /// Interaction logic for MainView.xaml
    /// </summary>
    public partial class MainView : UserControl
    {
        /// <summary>
        /// Has no code of its own. Its behaviour comes from the XAML and its bindings.
        /// </summary>
        public MainView()
        {
            InitializeComponent();
        }
    }
}
